namespace Belretor.Domain;

/// <summary>
/// The two authoring modes.
/// </summary>
public static class BookStyleModes
{
    /// <summary>Structured controls — the defaults, and what a project without one gets.</summary>
    public const string Standard = "standard";

    /// <summary>Authored CSS, per format.</summary>
    public const string Advanced = "advanced";

    public static readonly IReadOnlyList<string> All = [Standard, Advanced];

    public static bool IsValid(string? value) =>
        string.IsNullOrWhiteSpace(value) || All.Contains(value, StringComparer.Ordinal);

    public static bool IsAdvanced(string? value) => string.Equals(value, Advanced, StringComparison.OrdinalIgnoreCase);

    /// <summary>Anything that is not advanced is standard — there is no third mode to land on.</summary>
    public static string Canonical(string? value) =>
        IsAdvanced(value) ? Advanced : Standard;

    public static string Label(string? value) => IsAdvanced(value) ? "Advanced" : "Standard";
}
