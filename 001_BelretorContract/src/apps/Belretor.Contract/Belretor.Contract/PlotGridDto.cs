/*
 * Immutable records describe a series' plot grid: the grid holds threads, each thread holds its
 * cards, and separate request records carry the title and optional book for creating or updating a
 * thread.
 */
namespace Belretor.Domain.Contracts;

/// <summary>
/// The chapter and book fields are nullable, so a card need not be assigned to any chapter or book.
/// </summary>
public sealed record PlotCardDto(
    Guid Id,
    Guid SeriesId,
    Guid ThreadId,
    string Title,
    string Body,
    Guid? ChapterId,
    Guid? BookId,
    string? ChapterTitle,
    string? BookTitle,
    int SortOrder,
    DateTimeOffset UpdatedAt);

public sealed record PlotThreadDto(
    Guid Id,
    Guid SeriesId,
    string Title,
    int SortOrder,
    IReadOnlyList<PlotCardDto> Cards,
    DateTimeOffset UpdatedAt,
    Guid? BookId = null,
    string? BookTitle = null);

public sealed record PlotGridDto(
    Guid SeriesId,
    IReadOnlyList<PlotThreadDto> Threads,
    IReadOnlyList<PlotChapterOptionDto> Chapters);

/// <summary>
/// Omitting BookId leaves it null, which matches the thread record's own null default.
/// </summary>
public sealed record CreatePlotThreadRequest(
    string Title,
    Guid? BookId = null);

public sealed record UpdatePlotThreadRequest(
    string Title,
    Guid? BookId = null);
