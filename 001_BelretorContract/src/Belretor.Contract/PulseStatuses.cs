namespace Belretor.Domain;

/// <summary>Pulse run lifecycle.</summary>
public static class PulseStatuses
{
    public const string Running = "running";
    public const string Complete = "complete";
    public const string Failed = "failed";
    public const string NotConfigured = "not_configured";

    public static bool IsValid(string? value) => AiRunStatuses.IsValid(value);

    /// <summary>A finished run may be removed from Pulse history; an in-flight run stays visible.</summary>
    public static bool CanDelete(string? status) =>
        IsValid(status) && !AiRunStatuses.IsRunning(status);
}
