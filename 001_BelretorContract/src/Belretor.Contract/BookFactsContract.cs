/*
 * Immutable records that nest a book's fact ledger as book, then chapters, then scenes, with facts
 * held both book-wide and per scene; Review and History may be omitted and then default to null.
 */
namespace Belretor.Domain.Contracts;

/// <summary>
/// The structured fact ledger for a book: the manuscript as the system
/// understands it.
/// </summary>
public sealed record BookFactsDto(
    Guid BookId,
    Guid SeriesId,
    string BookTitle,
    string SeriesTitle,
    string Status,
    IReadOnlyList<ChapterFactsDto> Chapters,
    IReadOnlyList<FactEntityDto> Entities,
    IReadOnlyList<FactDto> Facts,
    IReadOnlyList<FactWarningDto> Warnings,
    IReadOnlyList<FactThreadDto> Threads,
    FactReviewDto? Review = null,
    IReadOnlyList<FactRevisionDto>? History = null);

/// <summary>
/// Groups one chapter's scenes under its id and title.
/// </summary>
public sealed record ChapterFactsDto(
    Guid ChapterId,
    string Title,
    IReadOnlyList<SceneFactsDto> Scenes);

public sealed record SceneFactsDto(
    int SceneIndex,
    string Preview,
    string Hash,
    string Status,
    IReadOnlyList<FactDto> Facts);

/// <summary>
/// BibleEntryId is nullable, so an entity may exist without a linked entry.
/// </summary>
public sealed record FactEntityDto(
    Guid Id,
    string Name,
    string Type,
    IReadOnlyList<string> Aliases,
    Guid? BibleEntryId);
