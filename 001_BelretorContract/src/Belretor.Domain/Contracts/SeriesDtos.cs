namespace Belretor.Domain.Contracts;

/// <summary>Översikt för serieskåpet: en serie med dess böcker.</summary>
public sealed record SeriesSummaryDto(Guid Id, string Title, string? Synopsis, string? Kind, IReadOnlyList<BookSummaryDto> Books);

/// <summary>Detalj för en serie, inklusive dess samlade bibel.</summary>
public sealed record SeriesDetailDto(Guid Id, string Title, string? Synopsis, string? Kind, DateTimeOffset UpdatedAt, IReadOnlyList<BookSummaryDto> Books, IReadOnlyList<BibleEntryDto> Bible);

/// <summary>En bok i biblioteket. SortOrder styr läsordningen; Status är bokens publiceringsstatus.</summary>
/// <param name="HasCover">true om boken har en omslagsbild som går att visa, false om ingen kan visas.</param>
/// <param name="CoverSource">"uploaded" eller "generated" — varifrån omslagsbilden kommer; null om ingen finns.</param>
/// <param name="IsbnEbook">E-bokens ISBN-13 om numret är reserverat för boken, annars null.</param>
/// <param name="IsbnPrint">Den tryckta bokens ISBN-13 om den är reserverad, annars null.</param>
public sealed record BookSummaryDto(Guid Id, Guid SeriesId, string Title, string? Subtitle, int SortOrder, string Status, int ChapterCount, int WordCount, string? SeriesTitle, string? SeriesKind, bool HasCover = false, string? CoverSource = null, string? IsbnEbook = null, string? IsbnPrint = null);
