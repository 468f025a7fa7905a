/*
 * Shows the library as shelves, one for each non-standalone series plus one final shelf for all
 * standalone books, and turns clicks into events for a host to handle. ShowLibrary wraps each book
 * and its cover bytes in a disposable BookJacket and keeps the set in a field, so the next
 * ShowLibrary call or ReleaseArtwork can dispose it. Click handlers read their target from the
 * sender's Tag: a Guid names a series and a LocalBook names one book.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class BookshelfView : UserControl
{
    public event Action? NewSeriesRequested;
    public event Action<Guid?>? NewBookRequested;
    public event Action<Guid?>? ImportRequested;
    public event Action<LocalBook>? BookRequested;
    public event Action<LocalBook>? ExportRequested;
    public event Action<Guid>? ReferenceRequested;
    public event Action<LocalBook, bool>? CoverRequested;
    public event Action<Guid, string>? ContinuityRequested;
    public event Action<LocalBook>? PulseRequested;
    public event Action<LocalBook>? BookToolsRequested;
    public event Action<LocalBook, string>? BookContinuityRequested;
    public event Action? SettingsRequested;
    public event Action<Guid>? GuidanceRequested;

    /// <summary>
    /// Jackets owned by this view; each set is disposed when replaced or released.
    /// </summary>
    private IReadOnlyList<BookJacket> jackets = [];

    public BookshelfView()
    {
        InitializeComponent();
    }

    public void ShowLibrary(
        string title,
        IReadOnlyList<LocalSeries> series,
        IReadOnlyList<LocalBook> books,
        IReadOnlyDictionary<Guid, byte[]> covers)
    {
        // The old set is disposed only after the new shelves are bound at the end of the method,
        // so the list never holds disposed jackets.
        var oldJackets = jackets;
        // A book with no entry in covers gets a null cover through GetValueOrDefault.
        jackets = books
            .Select(book => new BookJacket(book, covers.GetValueOrDefault(book.Id)))
            .ToArray();
        // A series with no books still gets an empty shelf. A book whose SeriesId matches no
        // series lands on no shelf.
        var shelves = series
            .Where(s => !s.IsStandalone)
            .OrderBy(s => s.SortOrder)
            .Select(s => new BookShelf(
                s.Id,
                s.Title,
                jackets.Where(b => b.Book.SeriesId == s.Id).OrderBy(b => b.Book.SortOrder).ToArray()))
            .ToList();
        var standaloneIds = series
            .Where(s => s.IsStandalone)
            .Select(s => s.Id)
            .ToHashSet();
        // Books from every standalone series are merged into one shelf, ordered by their own
        // SortOrder.
        var standaloneBooks = jackets
            .Where(b => standaloneIds.Contains(b.Book.SeriesId))
            .OrderBy(b => b.Book.SortOrder)
            .ToArray();
        // The null SeriesId marks this shelf for RefreshLanguage.
        if (standaloneBooks.Length > 0)
            shelves.Add(new(null, L10n.T("Standalone books"), standaloneBooks));

        LibraryCaption.Text = title;
        // One series with zero books yields one empty shelf, so the placeholder stays hidden.
        EmptyLibrary.IsVisible = shelves.Count == 0;
        ShelfList.ItemsSource = shelves;
        foreach (var jacket in oldJackets) jacket.Dispose();
    }

    public void RefreshLanguage()
    {
        // Only the standalone shelf is retitled, because series titles come from data. The `with`
        // copies are rebound as a new array so the list shows the new title.
        if (ShelfList.ItemsSource is not IEnumerable<BookShelf> shelves) return;
        ShelfList.ItemsSource = shelves
            .Select(s => s.SeriesId is null ? s with { Title = L10n.T("Standalone books") } : s)
            .ToArray();
    }

    /// <summary>
    /// Unbinds before disposing, so nothing on screen still uses the jackets. Nothing shows again
    /// until ShowLibrary runs.
    /// </summary>
    public void ReleaseArtwork()
    {
        ShelfList.ItemsSource = null;
        foreach (var jacket in jackets) jacket.Dispose();
        jackets = [];
    }

    private void NewSeries_Click(object? sender, RoutedEventArgs e) => NewSeriesRequested?.Invoke();
    private void Standalone_Click(object? sender, RoutedEventArgs e) => NewBookRequested?.Invoke(null);
    /// <summary>
    /// Yields null for any sender without a Guid Tag. AddBook and Import pass that null on as "no
    /// series".
    /// </summary>
    private static Guid? SeriesTarget(object? sender) => sender switch
    {
        Button { Tag: Guid seriesId } => seriesId,
        MenuItem { Tag: Guid seriesId } => seriesId,
        _ => null
    };

    private void AddBook_Click(object? sender, RoutedEventArgs e) => NewBookRequested?.Invoke(SeriesTarget(sender));
    private void Import_Click(object? sender, RoutedEventArgs e) => ImportRequested?.Invoke(SeriesTarget(sender));
    /// <summary>
    /// A book menu item resolves to the book's series, so guidance is always per series.
    /// </summary>
    private void Guidance_Click(object? sender, RoutedEventArgs e)
    {
        if (SeriesTarget(sender) is { } seriesId) GuidanceRequested?.Invoke(seriesId);
        else if (sender is MenuItem { Tag: LocalBook book }) GuidanceRequested?.Invoke(book.SeriesId);
    }
    private void Settings_Click(object? sender, RoutedEventArgs e) => SettingsRequested?.Invoke();
    private void Book_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: LocalBook book }) BookRequested?.Invoke(book);
    }
    /// <summary>
    /// This handler and BookReference raise the same series-level event: one from a series button,
    /// one from a book's series.
    /// </summary>
    private void Reference_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: Guid seriesId }) ReferenceRequested?.Invoke(seriesId);
    }
    private void BookReference_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: LocalBook book }) ReferenceRequested?.Invoke(book.SeriesId);
    }
    private void Export_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: LocalBook book }) ExportRequested?.Invoke(book);
    }
    /// <summary>
    /// Characters, Lore and Timeline share this pattern; the string key picks the section and the
    /// Tag picks series or book scope.
    /// </summary>
    private void Characters_Click(object? sender, RoutedEventArgs e)
    {
        if (SeriesTarget(sender) is { } seriesId) ContinuityRequested?.Invoke(seriesId, "characters");
        else if (sender is MenuItem { Tag: LocalBook book }) BookContinuityRequested?.Invoke(book, "characters");
    }
    private void Lore_Click(object? sender, RoutedEventArgs e)
    {
        if (SeriesTarget(sender) is { } seriesId) ContinuityRequested?.Invoke(seriesId, "lore");
        else if (sender is MenuItem { Tag: LocalBook book }) BookContinuityRequested?.Invoke(book, "lore");
    }
    private void Timeline_Click(object? sender, RoutedEventArgs e)
    {
        if (SeriesTarget(sender) is { } seriesId) ContinuityRequested?.Invoke(seriesId, "timeline");
        else if (sender is MenuItem { Tag: LocalBook book }) BookContinuityRequested?.Invoke(book, "timeline");
    }
    private void BookTools_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: LocalBook book }) BookToolsRequested?.Invoke(book);
    }
    private void Pulse_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: LocalBook book }) PulseRequested?.Invoke(book);
    }
    /// <summary>
    /// The bool tells the handler what to do: false chooses a cover, true removes it.
    /// </summary>
    private void ChooseCover_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: LocalBook book }) CoverRequested?.Invoke(book, false);
    }
    private void RemoveCover_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: LocalBook book }) CoverRequested?.Invoke(book, true);
    }
}
