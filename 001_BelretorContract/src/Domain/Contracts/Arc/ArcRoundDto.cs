/*
 * Immutable record describing one round for a book, with its status text, lifecycle timestamps,
 * chapter snapshots, readers and feedback lists.
 */
using System;
using System.Collections.Generic;

namespace Belretor.Domain.Contracts;

/// <summary>
/// Only SentAt has a default, so callers may omit it; ExpiresAt and RevokedAt are nullable but must
/// still be passed.
/// </summary>
public sealed record ArcRoundDto(
    Guid Id,
    Guid BookId,
    string BookTitle,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? RevokedAt,
    IReadOnlyList<ArcSnapshotChapterDto> Chapters,
    IReadOnlyList<ArcReaderDto> Readers,
    IReadOnlyList<ArcFeedbackDto> Feedback,
    DateTimeOffset? SentAt = null);
