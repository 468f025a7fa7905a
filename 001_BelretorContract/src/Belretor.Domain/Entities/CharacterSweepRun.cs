namespace Belretor.Domain.Entities;

/// <summary>
/// One cast enrichment sweep over a series: a batch of proposed changes across several characters,
/// each awaiting the user's decision.
/// </summary>
public sealed class CharacterSweepRun
{
    /// <summary>The user-chosen instruction for the sweep.</summary>
    public string Instruction { get; init; } = "";
    /// <summary>The report for the whole run; empty until the sweep is done.</summary>
    public string Summary { get; init; } = "";
    /// <summary>The current progress text for the sweep.</summary>
    public string Progress { get; init; } = "";
    public List<CharacterSweepProposal> Items { get; init; } = new();

    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public Guid SeriesId { get; init; }
    /// <summary>The desk talk this sweep was invoked from, if any.</summary>
    public Guid? TalkId { get; init; }
    public required string Status { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}

/// <summary>A proposed revision (or new character) for one cast entry, awaiting an explicit user accept.</summary>
public sealed class CharacterSweepProposal
{
    public string Reason { get; init; } = "";

    public Guid Id { get; init; }
    public Guid RunId { get; init; }
    public Guid UserId { get; init; }
    /// <summary>The existing bible entry to revise.</summary>
    public Guid EntryId { get; init; }
    public required string Title { get; init; }
    public string? Role { get; init; }
    public string? Aliases { get; init; }
    public string? VoiceNotes { get; init; }
    public string? Body { get; init; }
    public string? BodyAppend { get; init; }
    public string? Gender { get; init; }
    public string? Age { get; init; }
    public string? Origin { get; init; }
    public string? Lives { get; init; }
    public string? Appearance { get; init; }
    public string? Background { get; init; }
    public string? Personality { get; init; }
    public string? Skills { get; init; }
    public string? Flaws { get; init; }
    public required string Status { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? ResolvedAt { get; init; }
}

public static class CharacterSweepProposalStatuses
{
    public const string Proposed = "proposed";
    public const string Accepted = "accepted";
    public const string Dismissed = "dismissed";
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Proposed, Accepted, Dismissed
    };

    public static bool IsValid(string? value) => !string.IsNullOrWhiteSpace(value) && All.Contains(value);
    public static bool IsOpen(string value) => string.Equals(value, Proposed, StringComparison.Ordinal);
}
