namespace Belretor.Domain.Contracts;

/// <summary>
/// Arc (beta-reader) contracts: the feedback a reader leaves on a round and
/// the summary of a round as listed for its book.
/// </summary>
public sealed record ArcFeedbackDto(
    Guid Id, Guid RoundId, Guid ReaderId, string ReaderName,
    Guid? ChapterId, string ChapterTitle, string? Quote, string Comment, string? SuggestedLine,
    DateTimeOffset CreatedAt, DateTimeOffset? AppliedAt,
    /// <summary>Kind of feedback; "note" by default.</summary>
    string Kind = "note",
    /// <summary>Optional structured take.</summary>
    string? WhatWorked = null, string? WhatDidnt = null, string? CharactersNote = null,
    string? PacingNote = null, string? Recommend = null);

public sealed record ArcRoundSummaryDto(
    Guid Id, Guid BookId, string Status,
    DateTimeOffset CreatedAt, DateTimeOffset? ExpiresAt, DateTimeOffset? RevokedAt,
    int ChapterCount, int ReaderCount, int FeedbackCount,
    /// <summary>When the round was sent; null until then.</summary>
    DateTimeOffset? SentAt = null);
