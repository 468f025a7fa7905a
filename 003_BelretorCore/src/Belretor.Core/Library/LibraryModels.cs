namespace Belretor.Core.Library;

/// <summary>
/// An app-owned local read/draft series.
/// </summary>
public sealed record LocalSeries(
    Guid Id,
    string Title,
    bool IsStandalone,
    int SortOrder);

/// <summary>
/// An app-owned local read/draft book.
/// </summary>
public sealed record LocalBook(
    Guid Id,
    Guid SeriesId,
    string Title,
    int SortOrder,
    string? CoverAsset = null);

/// <summary>
/// A chapter summary for library lists. Does not include the markdown body.
/// </summary>
public sealed record LocalChapterSummary(
    Guid Id,
    Guid BookId,
    string Title,
    int SortOrder,
    long Revision,
    int WordCount);

/// <summary>
/// A single local chapter, including its full markdown body.
/// </summary>
public sealed record LocalChapter(
    Guid Id,
    Guid BookId,
    Guid SeriesId,
    string Title,
    int SortOrder,
    long Revision,
    string BodyMarkdown,
    string ContentHash);

/// <summary>
/// A client-submitted edit/draft request. It carries the revision and content
/// hash of the state it observed.
/// </summary>
public sealed record LocalChapterDraft(
    Guid ChapterId,
    long ExpectedRevision,
    string ExpectedContentHash,
    string? Title,
    string? BodyMarkdown,
    string? Source);
