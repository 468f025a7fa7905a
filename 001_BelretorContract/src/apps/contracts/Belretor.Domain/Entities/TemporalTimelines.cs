namespace Belretor.Domain.Entities;

/// <summary>
/// A named narrative timeline track — or, without a
/// <see cref="ParentTrackId"/>, a series' own single real timeline — for
/// drafting a "what-if" alternate story's progression alongside the real
/// one without polluting the real timeline's beats (ADR 0036).
/// <see cref="BranchEventId"/> is the specific event a branch splits from
/// within its parent track (null for the real timeline itself, or for a
/// fork that did not begin at any single beat); the snapshot fields below
/// (<c>ParentTrackTitle</c>, <c>BranchEventTitle</c>,
/// <c>RejoinEventTitle</c>) are server-joined at read time exactly like
/// <see cref="TimelineEvent"/>'s own fields — a rename never leaves a stale
/// name on a track (ADR 0029 follows the same rule).
/// </summary>
public sealed class TimelineTrack
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public Guid SeriesId { get; init; }
    public required string Title { get; init; }

    /// <summary>Null for the reserved <c>main</c> spine track. Any other
    /// track's parent is ordinarily the series' <c>main</c> track, though a
    /// named alternate lane may itself host a deeper branch or parallel
    /// lane.</summary>
    public Guid? ParentTrackId { get; init; }

    /// <summary>The timeline event this track branches from within
    /// <see cref="ParentTrackId"/>'s track (null for the main track
    /// itself).</summary>
    public Guid? BranchEventId { get; init; }

    /// <summary>Optional: where this alternate timeline stops being "what if"
    /// and rejoins the real one — unresolved ends are fine, many variants
    /// never formally rejoin.</summary>
    public Guid? RejoinEventId { get; init; }

    /// <summary>Sibling order among this series' tracks — the UI's own drag
    /// reorder writes it.</summary>
    public int SortOrder { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>Server-joined snapshots of <see cref="ParentTrackId"/>'s,
    /// <see cref="BranchEventId"/>'s, and <see cref="RejoinEventId"/>'s
    /// current titles, for the same stale-on-rename reason as
    /// <see cref="TimelineEvent"/>'s own snapshots.</summary>
    public string? ParentTrackTitle { get; init; }
    public string? BranchEventTitle { get; init; }
    public string? RejoinEventTitle { get; init; }

    /// <summary>The author's own classification of the track, such as
    /// "parallel" or "branch".</summary>
    public string Kind { get; init; } = "parallel";

    /// <summary>The track's render colour; empty for the default.</summary>
    public string Accent { get; init; } = "";

    /// <summary>Advisory provenance note — carries editorial explanation
    /// only.</summary>
    public string Note { get; init; } = "";
}
