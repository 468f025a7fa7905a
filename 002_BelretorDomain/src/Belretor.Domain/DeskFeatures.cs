namespace Belretor.Domain;

/// <summary>
/// Operator feature switch for task surfaces.
/// </summary>
public static class DeskFeatures
{
    public const string TasksKey = "Belretor:Features:Tasks";

    public static bool TasksEnabled(bool configured) => configured;
}

public sealed class DeskFeatureOptions
{
    public const string Section = "Belretor:Features";

    /// <summary>
    /// Enables the operator task surfaces.
    /// </summary>
    public bool Tasks { get; set; }
}
