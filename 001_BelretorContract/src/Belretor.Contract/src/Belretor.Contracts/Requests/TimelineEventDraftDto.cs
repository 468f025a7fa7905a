/*
 * Proposed event data pairing optional identifiers with display titles; nothing in the type ties
 * the character identifier and name lists to equal length.
 */
namespace Belretor.Domain.Contracts;

public sealed record TimelineEventDraftDto(
    string Title,
    string? Body,
    string? WhenLabel,
    Guid? BookId,
    Guid? ChapterId,
    string? ChapterTitle,
    Guid? PlotThreadId,
    string? PlotThreadTitle,
    Guid? PlaceEntryId,
    string? PlaceTitle,
    IReadOnlyList<Guid> CharacterIds,
    IReadOnlyList<string> CharacterNames);
