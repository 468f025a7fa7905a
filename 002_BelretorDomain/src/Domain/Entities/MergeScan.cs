/*
 * Plain data classes for accounts, author AI profiles with memory rows, character merge scans with
 * their proposals, and chapter notes, with no behaviour of their own. They refer to each other
 * only by Guid. Memory rows, scans, proposals and notes each carry a UserId. A proposal points at
 * its scan through ScanId, and a note points at its chapter through ChapterId.
 */
namespace Belretor.Domain.Entities;

public sealed class UserAccount
{
    public Guid Id { get; init; }
    public required string DisplayName { get; init; }
    public required string Email { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}

/// <summary>Author AI profile: custom prompt and structured memories.</summary>
public sealed class AuthorAiProfile
{
    public Guid UserId { get; init; }
    public string CustomPrompt { get; init; } = "";
    /// <summary>
    /// The property is get-only, so the list can be edited in place but never replaced with a new
    /// list.
    /// </summary>
    public List<AuthorAiMemoryRow> Memories { get; } = [];
    public DateTimeOffset UpdatedAt { get; init; }
}

public sealed class AuthorAiMemoryRow
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    public int SortOrder { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}

/// <summary>A character merge-scan over a series, proposing which character records are one.</summary>
public sealed class CharacterMergeScan
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public Guid SeriesId { get; init; }

    /// <summary>
    /// Status is free text; this class fixes no allowed values.
    /// </summary>
    public required string Status { get; init; }
    public string Summary { get; init; } = "";
    public string Progress { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    public List<CharacterMergeProposal> Items { get; init; } = [];
}

/// <summary>One proposed merge of source records into a keeper record.</summary>
public sealed class CharacterMergeProposal
{
    public Guid Id { get; init; }
    public Guid ScanId { get; init; }
    public Guid UserId { get; init; }
    /// <summary>
    /// KeeperId names the record that the SourceIds records are proposed to merge into.
    /// </summary>
    public Guid KeeperId { get; init; }
    public required string KeeperTitle { get; init; }
    public Guid[] SourceIds { get; init; } = [];
    public string[] SourceTitles { get; init; } = [];
    public string Reason { get; init; } = "";

    /// <summary>
    /// Status is free text here too; ResolvedAt is nullable and separate from it.
    /// </summary>
    public required string Status { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? ResolvedAt { get; init; }
}

/// <summary>The author's own note on a chapter, optionally quoting a passage.</summary>
public sealed class ChapterNote
{
    public Guid Id { get; init; }
    public Guid ChapterId { get; init; }
    public Guid UserId { get; init; }
    public required string Body { get; init; }
    public string? Quote { get; init; }
    /// <summary>
    /// Span bounds and Quote are each optional, and each is set on its own.
    /// </summary>
    public int? SpanStart { get; init; }
    public int? SpanEnd { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}
