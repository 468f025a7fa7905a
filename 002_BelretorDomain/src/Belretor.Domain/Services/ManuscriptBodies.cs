namespace Belretor.Domain;

/// <summary>
/// Moves chapter and bible-entry prose in and out of a store, one chapter at a
/// time. Most of a book's memory is this text. Move it off the container, and
/// saves, copies, renames, and book deletes stop passing the full manuscript
/// through memory. The build reads them back one at a time.
///
/// ReadAsync takes an owner id. Keys are scoped per user - a book or
/// series id by itself is never enough. Callers from a session pass the signed-in
/// user's id so a body cannot be pulled from another account's prefix. Internal
/// migrations that already verified ownership may pass null. A present body under a
/// foreign-scoped key falls back to the cached text rather than leaking
/// another account's data.
/// </summary>
public static class ManuscriptBodies
{
    public static async Task<string> ReadAsync(
        IManuscriptStore store, string? storageKey, string? cachedBody,
        CancellationToken cancellationToken = default, Guid? ownerId = null)
    {
        ArgumentNullException.ThrowIfNull(store);

        if (!string.IsNullOrWhiteSpace(storageKey))
        {
            if (ownerId is null || ManuscriptStorageKeys.IsOwnedBy(ownerId.Value, storageKey))
            {
                var stored = await store.GetTextAsync(storageKey, cancellationToken);
                if (stored is not null) return stored;
            }
        }

        // Nothing offloaded, or the store never had this key - use the cache.
        return cachedBody ?? "";
    }

    /// <summary>
    /// Writes a body under a new key, then deletes the body it replaces, in that
    /// order: a failure between the two strands one orphaned file rather than
    /// losing the text outright.
    /// </summary>
    public static async Task<string> WriteAsync(
        IManuscriptStore store, string key, string content,
        string? previousKey = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(store);
        var normalised = ManuscriptStorageKeys.Normalise(key);

        await store.PutTextAsync(normalised, content ?? "", cancellationToken);

        if (!string.IsNullOrWhiteSpace(previousKey))
        {
            var previous = ManuscriptStorageKeys.Normalise(previousKey);
            if (!string.Equals(previous, normalised, StringComparison.Ordinal))
                await store.DeleteAsync(previous, cancellationToken);
        }

        return normalised;
    }

    /// <summary>
    /// Reads each chapter's body back from the store, then builds the local copy from those
    /// values. This still holds one whole copy in memory, because the archive is
    /// returned in one piece.
    /// </summary>
    public static async Task<byte[]> BuildLocalCopyAsync(
        IManuscriptStore store,
        string seriesTitle,
        string bookTitle,
        IReadOnlyList<StoredCopyChapter> chapters,
        IReadOnlyList<StoredCopyBible> bible,
        CancellationToken cancellationToken = default,
        AuthorAbout? author = null,
        string? subtitle = null,
        BookIdentifiers? identifiers = null,
        Guid? ownerId = null,
        IReadOnlyList<StoredCopyAsset>? assets = null,
        Entities.BookCoverWrap? coverWrap = null)
    {
        ArgumentNullException.ThrowIfNull(store);

        var liveChapters = new List<LocalCopyChapter>(chapters.Count);
        foreach (var chapter in chapters)
        {
            var body = await ReadAsync(store, chapter.StorageKey, chapter.CachedBody, cancellationToken, ownerId);
            liveChapters.Add(new LocalCopyChapter(chapter.SortOrder, chapter.Title, body, chapter.Number, chapter.Kind));
        }

        var liveBible = new List<LocalCopyBibleEntry>(bible.Count);
        foreach (var entry in bible)
        {
            var body = await ReadAsync(store, entry.StorageKey, entry.CachedBody, cancellationToken, ownerId);
            liveBible.Add(ToLiveBible(entry, body));
        }

        return await LocalCopyArchive.BuildAsync(
            seriesTitle, bookTitle, liveChapters, liveBible, store, cancellationToken, author, subtitle, identifiers, ownerId, assets, coverWrap);
    }

    public static async Task<byte[]> BuildLibraryLocalCopyAsync(
        IManuscriptStore store,
        IReadOnlyList<(string SeriesTitle, string BookTitle, IReadOnlyList<StoredCopyChapter> Chapters, IReadOnlyList<StoredCopyBible> Bible, string? Subtitle, BookIdentifiers? Identifiers)> books,
        CancellationToken cancellationToken = default,
        AuthorAbout? author = null,
        Guid? ownerId = null)
    {
        using var stream = new MemoryStream();
        await WriteLibraryLocalCopyAsync(store, stream, books, cancellationToken, author, ownerId);
        return stream.ToArray();
    }

    public static async Task WriteLibraryLocalCopyAsync(
        IManuscriptStore store,
        Stream destination,
        IReadOnlyList<(string SeriesTitle, string BookTitle, IReadOnlyList<StoredCopyChapter> Chapters, IReadOnlyList<StoredCopyBible> Bible, string? Subtitle, BookIdentifiers? Identifiers)> books,
        CancellationToken cancellationToken = default,
        AuthorAbout? author = null,
        Guid? ownerId = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(books);

        var library = new List<StoredCopyBook>(books.Count);
        foreach (var b in books)
            library.Add(new StoredCopyBook(
                b.SeriesTitle, b.BookTitle, b.Chapters, b.Bible, author, b.Subtitle, b.Identifiers));

        await LocalCopyArchive.WriteLibraryAsync(
            destination, library, store, cancellationToken, ownerId, author);
    }

    public static Task WriteLibraryLocalCopyAsync(
        IManuscriptStore store,
        Stream destination,
        IReadOnlyList<StoredCopySeries> series,
        CancellationToken cancellationToken = default,
        AuthorAbout? author = null,
        Guid? ownerId = null)
        => LocalCopyArchive.WriteLibraryAsync(
            destination, series, store, cancellationToken, author, ownerId);

    internal static LocalCopyBibleEntry ToLiveBible(StoredCopyBible entry, string body) =>
        new(entry.EntryType, entry.Title, body, entry.VoiceNotes, entry.Role,
            entry.Aliases, entry.Region, entry.Climate, entry.Quotes,
            ImageStorageKey: entry.ImageStorageKey, ImageContentType: entry.ImageContentType,
            ExtraImages: entry.ExtraImages, Profile: entry.Profile, Place: entry.Place);
}
