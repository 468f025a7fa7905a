namespace Belretor.Domain;

/// <summary>
/// A book for the local copy whose chapter and bible-entry prose may still sit
/// in the store. It holds titles and the stored chapters and entries; the build
/// reads the prose behind each storage key when it writes the archive.
/// </summary>
public sealed record StoredCopyBook(
    string SeriesTitle,
    string BookTitle,
    IReadOnlyList<StoredCopyChapter> Chapters,
    IReadOnlyList<StoredCopyBible> Bible,
    AuthorAbout? Author = null,
    string? Subtitle = null,
    BookIdentifiers? Identifiers = null,
    IReadOnlyList<StoredCopyAsset>? Assets = null,
    Entities.BookCoverWrap? CoverWrap = null);
