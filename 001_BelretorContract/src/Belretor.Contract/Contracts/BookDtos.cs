/*
 * Declares immutable record types for book and series data: a detailed book view that includes its
 * chapter summaries, plus request payloads for creating, updating and reordering series and books.
 */
namespace Belretor.Domain.Contracts;

/// <summary>
/// The last four parameters have defaults, so callers may leave out cover and ISBN data; HasCover
/// then reads false and the other three read null.
/// </summary>
public sealed record BookDetailDto(
    Guid Id,
    Guid SeriesId,
    string Title,
    string Subtitle,
    int SortOrder,
    string Status,
    int WordCount,
    string SeriesTitle,
    string SeriesKind,
    IReadOnlyList<ChapterSummaryDto> Chapters,
    bool HasCover = false,
    string? CoverSource = null,
    string? IsbnEbook = null,
    string? IsbnPrint = null);

public sealed record CreateSeriesRequest(string Title, string Synopsis);
public sealed record UpdateSeriesRequest(string Title, string Synopsis);

public sealed record CreateBookRequest(string Title, string Subtitle);
public sealed record UpdateBookRequest(string Title, string Subtitle, string Status);
public sealed record UpdateBookIdentifiersRequest(string? IsbnEbook, string? IsbnPrint);
public sealed record ReorderBooksRequest(IReadOnlyList<Guid> BookIds);
