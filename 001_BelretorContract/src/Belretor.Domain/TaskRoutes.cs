namespace Belretor.Domain;

/// <summary>
/// Routes for the Tasks surface and for the place a finished task takes the
/// author. Kept beside <c>SeriesWorkspace</c>.
/// </summary>
public static class TaskRoutes
{
    public const string List = "/tasks";

    public static string Detail(Guid id) => $"/tasks/{id}";

    /// <summary>
    /// Where a finished task's Result action takes the author to look at what it
    /// found.
    ///
    /// <para><paramref name="routeKey"/> is the route fingerprint a generic run
    /// wrote in <c>tasks.route_key</c> when it started (spec §46.5). A task on the
    /// Character extract used to land on the book, whose own Extract button read
    /// the book's natural jobs instead of the one that just finished, and the run
    /// stayed invisible on the shell beside it.
    /// </para>
    ///
    /// <para><paramref name="proposalTypes"/> covers rows written before that
    /// column was populated, so a task the author already completed still lands
    /// on the page that shows what it found.</para>
    /// </summary>
    public static string Result(
        string kind,
        Guid runId,
        Guid? seriesId,
        Guid? bookId,
        string? routeKey = null,
        string? proposalTypes = null)
    {
        // Guid.Empty is turned into null here, before any guarded arm tests for presence.
        var series = Present(seriesId);
        var book = Present(bookId);
        // Arm order matters. A guarded arm whose id is missing falls through, ending at List.
        // timeline_suggest prefers the series timeline and uses the book timeline only when there
        // is no series.
        return kind switch
        {
            "review" => Review(series, book),
            "import_extract" => Extract(series, book, ExtractFocus(routeKey, proposalTypes)),
            "timeline_suggest" when series is not null => SeriesWorkspace.TimelinePath(series.Value, book),
            "timeline_suggest" when book is not null => SeriesWorkspace.BookTimelinePath(book.Value),
            "ideas_suggest" when series is not null => SeriesWorkspace.IdeasPath(series.Value),
            "imagine" when book is not null => SeriesWorkspace.BookCoverPath(book.Value),
            "pulse" when book is not null => SeriesWorkspace.BookPulsePath(book.Value),
            "character_merge" when series is not null => SeriesWorkspace.CharactersPath(series.Value),
            // A sweep's proposals are person rows; the next editor over them is the
            // task's own page.
            "character_sweep" => Detail(runId),
            "facts" when book is not null => SeriesWorkspace.BookFactsPath(book.Value),
            _ => List
        };
    }

    /// <summary>
    /// The focus an Extract drafted for from its route key, falling back to what
    /// its proposals turned out to be.
    /// </summary>
    public static string ExtractFocus(string? storedFocus, string? proposalTypes)
    {
        // A stored focus wins only when it is one of these three. Anything else, including empty,
        // is inferred from the proposal types.
        if (storedFocus is "character" or "world" or "plot")
            return storedFocus;

        var types = new HashSet<string>(StringComparer.Ordinal);
        if (!string.IsNullOrWhiteSpace(proposalTypes))
        {
            // The types list is comma-separated. Entries are trimmed and compared ordinally, so
            // case matters. Unknown types are dropped and duplicates collapse in the set.
            foreach (var type in proposalTypes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (BibleEntryTypes.IsValid(type))
                    types.Add(type);
            }
        }

        // This check must come first, because All on an empty set is true and would otherwise
        // report "world".
        if (types.Count == 0)
            return "";

        if (types.SetEquals(new[] { "character" })) return "character";
        // "place", "lore" or both map to world. A mix such as "character,place" matches nothing
        // and yields "".
        if (types.All(type => type is "place" or "lore")) return "world";
        // Only a plot-only result is plot.
        if (types.SetEquals(new[] { "plot" })) return "plot";
        return "";
    }

    static string Review(Guid? seriesId, Guid? bookId)
    {
        // A book-level review is preferred over the series review.
        if (bookId is not null)
            return SeriesWorkspace.BookReviewPath(bookId.Value);
        if (seriesId is not null)
            return SeriesWorkspace.ReviewPath(seriesId.Value);
        return List;
    }

    /// <summary>
    /// With no usable focus, a book goes to the book page, and a series alone goes to its
    /// characters page.
    /// </summary>
    static string Extract(Guid? seriesId, Guid? bookId, string? focus) => focus switch
    {
        "character" when seriesId is not null => SeriesWorkspace.WithBook(SeriesWorkspace.CharactersPath(seriesId.Value), bookId),
        "world" when seriesId is not null => SeriesWorkspace.WithBook(SeriesWorkspace.WorldPath(seriesId.Value), bookId),
        "plot" when seriesId is not null => SeriesWorkspace.PlotPath(seriesId.Value, bookId),
        _ when bookId is not null => SeriesWorkspace.BookPath(bookId.Value),
        _ when seriesId is not null => SeriesWorkspace.CharactersPath(seriesId.Value),
        _ => List
    };

    /// <summary>
    /// Storage writes <c>Guid.Empty</c> when a book ended up unattached rather
    /// than leaving the column null. Treat that the same as a missing id so a
    /// route never ends up at <c>/series//...</c>.
    /// </summary>
    static Guid? Present(Guid? id) => id is Guid g && g != Guid.Empty ? g : null;
}
