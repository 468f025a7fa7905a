/*
 * A panel for choosing a point-of-view character and a reading-order cutoff, exposed together as a
 * LocalKnowledgeLens. OpenAsync fills both combo boxes from the library for one series and
 * restores an earlier selection. User selection changes raise Changed, but the shared loading flag
 * mutes changes the code makes itself, whether while loading or during a translation refresh. A
 * generation counter drops the results of reads overtaken by a later OpenAsync or
 * CancelPendingRead.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public sealed class ContinuityContextPicker : StackPanel
{
    private readonly ComboBox pov = new() { Name = "ContextPov", HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly ComboBox cutoff = new() { Name = "ContextCutoff", HorizontalAlignment = HorizontalAlignment.Stretch };
    private bool loading;
    /// <summary>
    /// Each OpenAsync takes the next number, and only the latest may apply its results or clear
    /// loading.
    /// </summary>
    private long generation;
    public event Action? Changed;

    /// <summary>
    /// A new lens is built on every read, and a missing selection or the first entry of either box
    /// gives null for the matching field.
    /// </summary>
    public LocalKnowledgeLens Lens => new(null, (cutoff.SelectedItem as Cutoff)?.Book, (cutoff.SelectedItem as Cutoff)?.Chapter)
    {
        PovReferenceId = (pov.SelectedItem as Character)?.Id
    };

    public ContinuityContextPicker()
    {
        LiveTranslation.Observe(this, RefreshPresentation);
        Spacing = 7;
        Children.Add(LiveTranslation.Text(new TextBlock { Text = L10n.T("Supporting continuity context"), FontWeight = FontWeight.SemiBold },
            () => L10n.T("Supporting continuity context")));
        Children.Add(LiveTranslation.Text(new TextBlock
        {
            Text = L10n.T("Limit what Belretor can use from the story. Link a character in Characters before choosing their point of view."),
            TextWrapping = TextWrapping.Wrap
        }, () => L10n.T("Limit what Belretor can use from the story. Link a character in Characters before choosing their point of view.")));
        Children.Add(LiveTranslation.Text(new TextBlock { Text = L10n.T("Point of view") }, () => L10n.T("Point of view")));
        Children.Add(pov);
        Children.Add(LiveTranslation.Text(new TextBlock { Text = L10n.T("Reader knows through") }, () => L10n.T("Reader knows through")));
        Children.Add(cutoff);
        LiveTranslation.Name(pov, () => L10n.T("Point of view"));
        LiveTranslation.Name(cutoff, () => L10n.T("Reader knows through"));
        pov.SelectionChanged += (_, _) => { if (!loading) Changed?.Invoke(); };
        cutoff.SelectionChanged += (_, _) => { if (!loading) Changed?.Invoke(); };
    }

    public async Task OpenAsync(ILocalLibrary library, Guid series, LocalKnowledgeLens? selected = null)
    {
        long request = ++generation;
        loading = true;
        try
        {
        var characters = (await library.ListBibleEntriesAsync(series)).Where(e => e.EntryType == "character")
            .Select(e => new Character(e.Id, e.Title)).ToArray();
        // The leading null/null entry means no cutoff. Each book then adds a whole-book entry,
        // followed by its chapters in sort order.
        var cuts = new List<Cutoff> { new(null, null, "All reading order") };
        var books = (await library.ListBooksAsync()).Where(b => b.SeriesId == series).OrderBy(b => b.SortOrder);
        foreach (var book in books)
        {
            cuts.Add(new(book.Id, null, book.Title));
            cuts.AddRange((await library.ListChaptersAsync(book.Id)).OrderBy(c => c.SortOrder).Select(c => new Cutoff(book.Id, c.Id, book.Title + " · " + c.Title)));
        }
        // A newer call or a cancel has moved generation on, so the controls stay untouched and
        // finally leaves loading to that newer owner.
        if (request != generation) return;
        pov.ItemsSource = new[] { new Character(null, "Author-wide context") }.Concat(characters).ToArray();
        cutoff.ItemsSource = cuts;
        // When selected is null, the search for a null Id already finds the author-wide entry;
        // index 0 covers an id that no longer matches.
        pov.SelectedItem = pov.Items.OfType<Character>().FirstOrDefault(c => c.Id == selected?.PovReferenceId) ?? pov.Items[0];
        cutoff.SelectedItem = cuts.FirstOrDefault(c => c.Book == selected?.CutoffBookId && c.Chapter == selected?.CutoffChapterId) ?? cuts[0];
        }
        finally { if (request == generation) loading = false; }
    }

    /// <summary>
    /// A pending OpenAsync will then stop at its generation check, and Changed works again at once.
    /// </summary>
    public void CancelPendingRead() { generation++; loading = false; }


    public void RefreshPresentation()
    {
        // The flag is restored rather than cleared, so a refresh during an open read keeps Changed
        // muted.
        bool wasLoading = loading;
        loading = true;
        try { LiveTranslation.Choices(pov); LiveTranslation.Choices(cutoff); }
        finally { loading = wasLoading; }
    }

    private sealed record Character(Guid? Id, string Label)
    {
        public override string ToString() => Id is null ? L10n.T("Author-wide context") : Label;
    }
    private sealed record Cutoff(Guid? Book, Guid? Chapter, string Label)
    {
        /// <summary>
        /// A book-level entry shows its title followed by the translated "End of book", while the
        /// sentinel entry's label is translated each time it is shown.
        /// </summary>
        public override string ToString() => Book is null ? L10n.T("All reading order") : Chapter is null ? Label + " · " + L10n.T("End of book") : Label;
    }
}
