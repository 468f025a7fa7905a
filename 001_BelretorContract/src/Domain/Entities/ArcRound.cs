using System;
using System.Collections.Generic;

namespace Belretor.Domain.Entities;
public sealed class ArcRound
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public Guid BookId { get; init; }

    // Snapshotted manuscript identity (see DomainModels note).
    public required string BookTitle { get; init; }
    public string? BookSubtitle { get; init; }
    public required string AuthorName { get; init; }
    public string? CoverStorageKey { get; init; }
    public string? CoverContentType { get; init; }

    // preparing | open | closed | archived.
    public required string Status { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public DateTimeOffset? RevokedAt { get; init; }
    public DateTimeOffset? SentAt { get; init; }

    public List<ArcChapterSnapshot> Chapters { get; init; } = [];
    public List<ArcReader> Readers { get; init; } = [];
    public List<ArcFeedback> Feedback { get; init; } = [];
}

public sealed class ArcChapterSnapshot
{
    public Guid Id { get; init; }
    public Guid RoundId { get; init; }
    // The source chapter at share time — null once that chapter is deleted.
    public Guid? ChapterId { get; init; }
    public int SortOrder { get; init; }
    public required string Title { get; init; }
    public required string BodyMarkdown { get; init; }
    // null snapshots as 'front'/'back' kinds — see ArcRepository.
    public int? ChapterNumber { get; init; }
    public string? Kind { get; init; }
}

public sealed class ArcReader
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public Guid RoundId { get; init; }
    public required string Name { get; init; }
    public string? Email { get; init; }
    // invited | opened | revoked | finished.
    public required string Status { get; init; }
    // SHA-256 of the submission token. The raw token lives only in the link
    // and in transit; storing the hash means a read of this table never
    // hands anyone a working manuscript URL.
    public required string TokenHash { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? OpenedAt { get; init; }
    public DateTimeOffset? RevokedAt { get; init; }
    // Mailing result: attempted | sent | failed | sandboxed | smtp_unset.
    public DateTimeOffset? MailedAt { get; init; }
    public string? MailStatus { get; init; }
    public string? MailCode { get; init; }
}

// One observation. 'note' with chapter + quote is inline ("this beat drags");
// 'general' is arc-level ("the middle sags"). kind distinguishes the two prompt
// questions; everything else is shared so the mapping view treats them alike.
public sealed class ArcFeedback
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public Guid RoundId { get; init; }
    public Guid ReaderId { get; init; }
    public Guid? ChapterId { get; init; }
    public string Kind { get; init; } = "note"; // note | general
    public string? Quote { get; init; }
    public required string Comment { get; init; }
    public string? SuggestedLine { get; init; }
    // Guided stage answers — the note's why / what-landed / what-didn't-hang.
    public string? WhatWorked { get; init; }
    public string? WhatDidnt { get; init; }
    public string? CharactersNote { get; init; }
    public string? PacingNote { get; init; }
    public string? Recommend { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? AppliedAt { get; init; }

    // Joined for display.
    public string? ReaderName { get; init; }
    public string? ChapterTitle { get; init; }
}
