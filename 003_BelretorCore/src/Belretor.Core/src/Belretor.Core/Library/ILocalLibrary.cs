/*
 * Defines the asynchronous contract for a local store of series, books, chapters, revisions, saved
 * passages, bible entries, covers and backups, plus optional import and publishing members. Every
 * method returns a Task and takes a cancellation token that defaults to none. The import and
 * publishing members carry default bodies that return faulted tasks, so an implementation
 * overrides only those it supports.
 */
namespace Belretor.Core.Library;

/// <summary>
/// Disposal is asynchronous through IAsyncDisposable, so an instance should be released with await
/// using or DisposeAsync.
/// </summary>
public interface ILocalLibrary : IAsyncDisposable
{
    string DirectoryPath { get; }
    LocalLibraryInfo Info { get; }
    /// <summary>
    /// Nullable, so callers must handle the case where no upgrade backup path is available.
    /// </summary>
    string? UpgradeBackupPath { get; }

    Task<IReadOnlyList<LocalSeries>> ListSeriesAsync(CancellationToken cancellationToken = default);
    Task<LocalSeries> CreateSeriesAsync(string title, CancellationToken cancellationToken = default);
    Task<LocalBook> CreateSeriesBookAsync(Guid seriesId, string title, CancellationToken cancellationToken = default);
    Task SetBookCoverAsync(Guid bookId, byte[] image, CancellationToken cancellationToken = default);
    /// <summary>
    /// The result is nullable, so a book can yield null instead of image bytes and callers must
    /// check before using it.
    /// </summary>
    Task<byte[]?> ReadBookCoverAsync(Guid bookId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LocalBook>> ListBooksAsync(CancellationToken cancellationToken = default);
    Task<LocalBook> CreateBookAsync(string title, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LocalChapterSummary>> ListChaptersAsync(Guid bookId, CancellationToken cancellationToken = default);
    Task<LocalChapter> CreateChapterAsync(Guid bookId, string title, CancellationToken cancellationToken = default);
    Task<LocalChapter> ReadChapterAsync(Guid chapterId, CancellationToken cancellationToken = default);
    Task<LocalSaveResult> SaveChapterAsync(LocalChapterDraft draft, CancellationToken cancellationToken = default);
    Task<LocalChapterSplitResult> SplitChapterAsync(LocalChapterSplit split, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LocalChapterRevision>> ListRevisionsAsync(Guid chapterId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the same LocalSaveResult type as SaveChapterAsync, and takes the caller's expected
    /// revision number alongside the chapter and revision identifiers.
    /// </summary>
    Task<LocalSaveResult> RestoreRevisionAsync(
        Guid chapterId,
        Guid revisionId,
        long expectedRevision,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// The passage range is given as a start offset and a length, paired with the revision number
    /// and content hash the caller expects the chapter to have.
    /// </summary>
    Task<LocalSavedPassage> KeepSavedPassageAsync(
        Guid chapterId,
        long expectedRevision,
        string expectedContentHash,
        int startOffset,
        int length,
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LocalSavedPassage>> ListSavedPassagesAsync(Guid bookId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LocalBibleEntry>> ListBibleEntriesAsync(Guid seriesId, CancellationToken cancellationToken = default);
    Task<LocalBibleEntry> SaveBibleEntryAsync(LocalBibleDraft draft, CancellationToken cancellationToken = default);
    Task ExportBackupAsync(string destinationFile, CancellationToken cancellationToken = default);
    /// <summary>
    /// The default body does not throw synchronously: Task.FromException returns an already faulted
    /// task, so the NotSupportedException surfaces only when the caller awaits the result.
    /// Implementations that support import must override this member.
    /// </summary>
    Task<LocalBook> ImportBookAsync(LocalBookImport import, CancellationToken cancellationToken = default)
        => Task.FromException<LocalBook>(new NotSupportedException("This library does not support manuscript import."));

    /// <summary>
    /// Each publishing member from here on uses the same default pattern, returning a faulted task
    /// with NotSupportedException until an implementation overrides it.
    /// </summary>
    Task<LocalPublishingSettings> ReadPublishingSettingsAsync(Guid bookId, CancellationToken cancellationToken = default)
        => Task.FromException<LocalPublishingSettings>(new NotSupportedException("This library does not support publication settings."));
    Task SavePublishingSettingsAsync(Guid bookId, LocalPublishingSettings settings, CancellationToken cancellationToken = default)
        => Task.FromException(new NotSupportedException("This library does not support publication settings."));
    Task<IReadOnlyList<LocalPublishingFont>> ReadPublishingFontsAsync(Guid bookId, CancellationToken cancellationToken = default)
        => Task.FromException<IReadOnlyList<LocalPublishingFont>>(new NotSupportedException("This library does not support publication fonts."));
    Task SavePublishingFontAsync(Guid bookId, LocalPublishingFont font, CancellationToken cancellationToken = default)
        => Task.FromException(new NotSupportedException("This library does not support publication fonts."));
    /// <summary>
    /// Fonts are removed by file name, not by a font record, so the name must match the one the
    /// font was saved under.
    /// </summary>
    Task RemovePublishingFontAsync(Guid bookId, string fileName, CancellationToken cancellationToken = default)
        => Task.FromException(new NotSupportedException("This library does not support removing publication fonts."));
    Task<IReadOnlyList<LocalPublishingImage>> ReadPublishingImagesAsync(Guid bookId, CancellationToken cancellationToken = default)
        => Task.FromException<IReadOnlyList<LocalPublishingImage>>(new NotSupportedException("This library does not support publication images."));
    Task SavePublishingImageAsync(Guid bookId, LocalPublishingImage image, CancellationToken cancellationToken = default)
        => Task.FromException(new NotSupportedException("This library does not support publication images."));
    Task SavePublishingReferenceAsync(Guid bookId, LocalImportSource source, CancellationToken cancellationToken = default)
        => Task.FromException(new NotSupportedException("This library does not support publication reference files."));
    /// <summary>
    /// Like the other optional members, the default returns a faulted task, so a caller awaiting a
    /// snapshot from a library without publishing support gets a NotSupportedException.
    /// </summary>
    Task<LocalPublicationSnapshot> CapturePublicationAsync(Guid bookId, CancellationToken cancellationToken = default)
        => Task.FromException<LocalPublicationSnapshot>(new NotSupportedException("This library does not support publication snapshots."));

}
