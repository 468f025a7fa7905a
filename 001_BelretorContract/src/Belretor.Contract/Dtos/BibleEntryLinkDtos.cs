/*
 * Immutable records describe quotes, events and sheets linked to bible entries, each keyed by a
 * Guid.
 */
using System;

namespace Belretor.Domain.Contracts;

/// <summary>
/// ChapterId is nullable, so a quote may have no chapter.
/// </summary>
public sealed record BibleQuoteDto(
    Guid Id,
    Guid EntryId,
    Guid? ChapterId,
    string Quote,
    DateTimeOffset CreatedAt);

public sealed record BibleLinkedEventDto(
    Guid Id,
    Guid SeriesId,
    string Title,
    string WhenLabel);

public sealed record BibleLinkedSheetDto(
    Guid Id,
    string Title,
    string EntryType);
