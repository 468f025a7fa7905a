namespace Belretor.Domain;

/// <summary>The two things a work can be. Constant values are frozen.</summary>
public static class SeriesKinds
{
    public const string Series = "series";
    public const string Standalone = "standalone";

    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Series, Standalone,
    };

    public static bool IsValid(string value) => !string.IsNullOrWhiteSpace(value) && All.Contains(value);
}

/// <summary>
/// Labels and paths for a work's workspace — a standalone is the degenerate series.
/// </summary>
public static class SeriesWorkspace
{
    /// <summary>Where the Bible lives: "Series" for a series, "Bible home" for a standalone.</summary>
    public static string HomeLabel(string kind) => IsStandalone(kind) ? "Bible home" : "Series";

    public static string OverviewEyebrow(string kind) =>
        IsStandalone(kind) ? "Standalone book" : "Series";

    public static string LibraryHomeLinkLabel(string kind) =>
        IsStandalone(kind) ? "Bible" : "Open series";

    public static string ChapterCountLabel(int count) =>
        count == 1 ? "1 chapter" : $"{count} chapters";

    public static string BookCountLabel(int count) =>
        count == 1 ? "1 book" : $"{count} books";

    /// <summary>A standalone holds one book. The "add a book" affordance goes.</summary>
    public static bool CanAddBook(string kind) => !IsStandalone(kind);

    public static bool IsStandalone(string kind) => kind == SeriesKinds.Standalone;

    /// <summary>The importer, optionally landing a draft inside the named work.</summary>
    public static string ImportPath(Guid? seriesId = null) =>
        seriesId is { } id && id != Guid.Empty ? $"/import?seriesId={id}" : "/import";

    /// <summary>A series' front door.</summary>
    public static string OverviewPath(Guid seriesId) => $"/series/{seriesId}";

    /// <summary>
    /// Adds the book to a link's query. Without a path or a book, or when the path already
    /// carries one, the path passes through untouched.
    /// </summary>
    public static string WithBook(string path, Guid? bookId)
    {
        if (string.IsNullOrWhiteSpace(path) || bookId is not { } id || id == Guid.Empty)
        {
            return path;
        }

        if (path.Contains("book=", StringComparison.OrdinalIgnoreCase))
        {
            return path;
        }

        var separator = path.Contains('?', StringComparison.Ordinal) ? "&" : "?";
        return $"{path}{separator}book={id:D}";
    }

    /// <summary>
    /// The book a target URL carries in its own query, if any. Null when there is none.
    /// </summary>
    public static Guid? BookIdFromUri(string? uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
        {
            return null;
        }

        var question = uri.IndexOf('?', StringComparison.Ordinal);
        if (question < 0 || question == uri.Length - 1)
        {
            return null;
        }

        foreach (var pair in uri[(question + 1)..].Split('&'))
        {
            var equals = pair.IndexOf('=');
            var key = equals < 0 ? pair : pair[..equals];
            if (!key.Equals("book", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var value = equals < 0 ? "" : pair[(equals + 1)..];
            if (Guid.TryParse(value, out var id))
            {
                return id;
            }
        }

        return null;
    }

    public static string CharactersPath(Guid seriesId) => $"/series/{seriesId}/characters";

    public static string CharacterPath(Guid seriesId, Guid entryId) =>
        $"/series/{seriesId}/characters/{entryId}";

    public static string CharacterConversePath(Guid seriesId, Guid entryId) =>
        $"/series/{seriesId}/characters/{entryId}/converse";

    public static string PlotPath(Guid seriesId) => $"/series/{seriesId}/plot";

    /// <summary>The plot ribbon holding the named book's row.</summary>
    public static string PlotPath(Guid seriesId, Guid? bookId) =>
        bookId is { } id && id != Guid.Empty
            ? $"/series/{seriesId}/plot?book={id}"
            : PlotPath(seriesId);

    public static string TimelinePath(Guid seriesId) => $"/series/{seriesId}/timeline";

    /// <summary>The timeline holding the named book's events.</summary>
    public static string TimelinePath(Guid seriesId, Guid? bookId) =>
        bookId is { } id && id != Guid.Empty
            ? $"/series/{seriesId}/timeline?book={id}"
            : TimelinePath(seriesId);

    /// <summary>A book's own timeline desk.</summary>
    public static string BookTimelinePath(Guid bookId) => $"/books/{bookId}/timeline";

    public static string WorldPath(Guid seriesId) => $"/series/{seriesId}/world";

    public static string PlacePath(Guid seriesId, Guid entryId) =>
        $"/series/{seriesId}/places/{entryId}";

    public static string ReviewPath(Guid seriesId) => $"/series/{seriesId}/review";

    public static string SocialsPath(Guid seriesId) => $"/series/{seriesId}/socials";

    /// <summary>
    /// The ideas desk, optionally filtered to a book and a character.
    /// </summary>
    public static string IdeasPath(
        Guid seriesId,
        Guid? bookId = null,
        Guid? characterId = null)
    {
        var path = $"/series/{seriesId}/ideas";
        var query = new List<string>();

        if (bookId is { } bId && bId != Guid.Empty)
        {
            query.Add($"book={bId}");
        }
        if (characterId is { } cId && cId != Guid.Empty)
        {
            query.Add($"character={cId}");
        }
        return query.Count is 0 ? path : path + "?" + string.Join("&", query);
    }

    public static string BookPath(Guid bookId) => $"/books/{bookId}";

    public static string BookReviewPath(Guid bookId) => $"/books/{bookId}/review";

    public static string BookPulsePath(Guid bookId) => $"/books/{bookId}/pulse";

    public static string BookFactsPath(Guid bookId) => $"/books/{bookId}/facts";

    public static string SeriesFactsPath(Guid seriesId) => $"/series/{seriesId}/facts";

    public static string ChapterPath(Guid bookId, Guid chapterId, Guid? noteId = null)
    {
        var path = $"/books/{bookId}/chapters/{chapterId}";
        return noteId is { } note && note != Guid.Empty
            ? $"{path}?note={note:D}"
            : path;
    }

    public static string WriteDeskPath(Guid bookId) => $"/books/{bookId}/write";

    public static string WritePath(Guid bookId, Guid? firstChapterId)
        => firstChapterId is { } entryId && entryId != Guid.Empty
            ? ChapterPath(bookId, entryId)
            : WriteDeskPath(bookId);

    public static string BookCoverPath(Guid bookId) => $"/books/{bookId}/cover";

    public static string BookCoverImagePath(Guid bookId) =>
        $"/downloads/books/{bookId}/cover";

    /// <summary>
    /// Print wrap panel: front uses <see cref="BookCoverImagePath"/>; other panels
    /// use the role-specific downloads.
    /// </summary>
    public static string BookCoverPanelImagePath(Guid bookId, string panel)
        => CoverPanels.Canonical(panel) == "front"
            ? BookCoverImagePath(bookId)
            : $"/downloads/books/{bookId}/cover/{CoverPanels.Canonical(panel)}";

    public static string BookCoverWrapPdfPath(Guid bookId) =>
        $"/downloads/books/{bookId}/cover-wrap";

    /// <summary>The saved author headshot for this book's cover back panel.</summary>
    public static string BookCoverAuthorPhotoPath(Guid bookId) =>
        $"/downloads/books/{bookId}/cover-author";

    /// <summary>The entry's portrait bytes.</summary>
    public static string BibleImagePath(Guid entryId) => $"/downloads/bible/{entryId}/image";

    public static string BibleGalleryImagePath(Guid entryId, Guid imageId) =>
        $"/downloads/bible/{entryId}/images/{imageId}";

    /// <summary>The library's portrait bytes.</summary>
    public static string AuthorPortraitPath() => "/downloads/account/about/image";

    /// <summary>The event's image bytes.</summary>
    public static string TimelineImagePath(Guid eventId) =>
        $"/downloads/timeline/{eventId}/image";

    /// <summary>The chapter's picture.</summary>
    public static string BookAssetImagePath(Guid bookId, Guid assetId) =>
        $"/downloads/books/{bookId}/assets/{assetId}";

    public static string BookStylePath(Guid bookId) => $"/books/{bookId}/style";

    public static string BookPreviewPath(Guid bookId) => BookStylePath(bookId);

    public static string BookExportPath(Guid bookId) => $"/books/{bookId}/export";

    /// <summary>The readers' reviews of this work.</summary>
    public static string BookReadersPath(Guid bookId) => $"/books/{bookId}/readers";

    /// <summary>Legacy <c>/books/{id}/bible</c> redirect target.</summary>
    public static string BookBibleRedirectPath(Guid seriesId, Guid? bookId = null) =>
        WithBook(CharactersPath(seriesId), bookId);

    /// <summary>
    /// The Bible desk for a world entry: the character or place page, World for a lore
    /// entry, Plot for a plot entry. An unrecognised type falls back to Characters.
    /// </summary>
    public static string BibleDeskPath(Guid seriesId, string entryType, Guid entryId) =>
        entryType switch
        {
            "character" => CharacterPath(seriesId, entryId),
            "place" => PlacePath(seriesId, entryId),
            "lore" => WorldPath(seriesId),
            "plot" => PlotPath(seriesId),
            _ => CharactersPath(seriesId),
        };

    /// <summary>Places and lore belong to the World desk.</summary>
    public static bool IsWorldType(string entryType) =>
        entryType is "place" or "lore";

    /// <summary>The entries of the desk's type, by sort order, then creation time, then title.</summary>
    public static IReadOnlyList<T> ForDesk<T>(
        IEnumerable<T> entries,
        Func<T, string> entryType,
        string type,
        Func<T, int> sortOrder,
        Func<T, DateTimeOffset> createdAt,
        Func<T, string> title) =>
        entries
            .Where(e => entryType(e) == type)
            .OrderBy(sortOrder)
            .ThenBy(createdAt)
            .ThenBy(title, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>The order a reorder saves: each entry's one-based position.</summary>
    public static IReadOnlyList<(Guid EntryId, int SortOrder)> AssignOrder(IReadOnlyList<Guid> entryIds)
    {
        var assigned = new List<(Guid, int)>(entryIds.Count);
        for (var i = 0; i < entryIds.Count; i++)
        {
            assigned.Add((entryIds[i], i + 1));
        }
        return assigned;
    }
}
