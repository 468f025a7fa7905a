using System;
using System.Collections.Generic;

namespace Belretor.Domain;

/// <summary>
/// Spellings that may occupy the AI status field on a run.
/// </summary>
/// <remarks>
/// <para>
/// Kept as bare strings rather than an enum because the same words travel through log events, job JSON and
/// the wire, and the existing callers all compare plain strings. Shared once on `Belretor.Domain` so the
/// service, the polling reader and the popover stop each owning a private recopy of the same five words.
/// </para>
/// </remarks>
public static class AiRunStatuses
{
    /// <summary>Live work.</summary>
    public const string Running = "running";

    /// <summary>Graded and usable.</summary>
    public const string Complete = "complete";

    /// <summary>Attempted and did not return every section.</summary>
    public const string Failed = "failed";

    /// <summary>AI disabled or a configured provider unavailable.</summary>
    public const string NotConfigured = "not_configured";

    /// <summary>A person stopped it.</summary>
    public const string Cancelled = "cancelled";

    /// <summary>Every status this service can return, for validating one off the wire.</summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Running,
        Complete,
        Failed,
        NotConfigured,
        Cancelled,
    };

    /// <summary>
    /// True for any spelling this catalogue recognises.
    /// </summary>
    /// <remarks>
    /// A predicate for a consumer that wants a yes or no rather than a throw.
    /// </remarks>
    public static bool IsValid(string? value) =>
        !string.IsNullOrWhiteSpace(value) && All.Contains(value);

    /// <summary>True while a run is underway.</summary>
    public static bool IsRunning(string value) => value == Running;

    /// <summary>True once a run has stopped for any reason, graded or not.</summary>
    public static bool IsTerminal(string value) =>
        value == Complete || value == Failed || value == NotConfigured || value == Cancelled;
}
