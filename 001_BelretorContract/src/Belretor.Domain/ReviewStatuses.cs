namespace Belretor.Domain;

/// <summary>
/// Review run lifecycle values surfaced to the website and review artifacts.
/// Provider execution may be real (codex/claude) or stub; clients should always check
/// <see cref="ReviewResultDto.Stub"/> rather than assuming the canned editor review copy is real.
/// </summary>
public static class ReviewStatuses
{
    public const string Running = "running";
    public const string Complete = "complete";
    public const string Failed = "failed";
    /// <summary>Director enabled but the review capability is not deployed yet (no CLI launched).</summary>
    public const string NotConfigured = "not_configured";
    public const string Stub = "stub";

    /// <summary>
    /// Ordinal comparison, so "Running" is not a valid status.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(
        [Running, Complete, Failed, NotConfigured, Stub],
        StringComparer.Ordinal);

    public static bool IsValid(string value) =>
        !string.IsNullOrWhiteSpace(value) && All.Contains(value);

    /// <summary>
    /// Stub passes IsValid but is not a status a new run is created with.
    /// </summary>
    public static bool IsNewRunStatus(string value) =>
        value is Running or Complete or Failed or NotConfigured;

    /// <summary>Short website label aligned with ai-run-copy.json.</summary>
    public static string Label(string value) => TaskCopy.StatusLabel(value);

    /// <summary>
    /// An unknown or blank status is never deletable, because IsValid must hold first.
    /// </summary>
    public static bool CanDelete(string status) =>
        IsValid(status) && !AiRunStatuses.IsRunning(status);
}
