#nullable enable

namespace Belretor.Domain;

/// <summary>
/// The whole local-copy payload: series, book, chapters, and the book's
/// Bible entries.
/// </summary>
/// <param name="Author">Who wrote the series, when known. Null when not given.</param>
/// <param name="Subtitle">Optional front-matter subtitle. Null when there is none.</param>
/// <param name="Identifiers">Optional book identifiers.</param>
/// <param name="Assets">Optional stored asset files.</param>
/// <param name="CoverWrap">Optional cover wrap.</param>
public sealed record LocalCopyBook(
    string SeriesTitle,
    string BookTitle,
    IReadOnlyList<LocalCopyChapter> Chapters,
    IReadOnlyList<LocalCopyBibleEntry> Bible,
    AuthorAbout? Author = null,
    string? Subtitle = null,
    BookIdentifiers? Identifiers = null,
    IReadOnlyList<StoredCopyAsset>? Assets = null,
    Entities.BookCoverWrap? CoverWrap = null);
