/*
 * Shows a filterable, paged list of review cards for one series, merging continuity proposals with
 * agent reference proposals from whichever library interfaces the source supports. OpenAsync binds
 * a library and series and rebuilds the book filter; ReloadAsync fetches first pages;
 * LoadMoreAsync appends further pages; Render rebuilds every card through the Matches filter. A
 * generation counter lets each async continuation drop its result once a newer open, reload or
 * Invalidate has begun. The changing flag stops programmatic filter changes from starting reloads,
 * and the ownership counter lets Invalidate disable actions on cards already shown.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public sealed partial class ProposalQueueView : UserControl
{
    ILocalLibrary? library;
    Guid seriesId;
    string? areaKind;
    /// <summary>
    /// Proposals from the continuity source, replaced on reload and extended by LoadMoreAsync.
    /// </summary>
    IReadOnlyList<LocalContinuityProposal> durable = [];
    readonly List<LocalAgentReferenceSummary> legacy = [];
    /// <summary>
    /// Offsets of the next page for each source; null means that source has no further page.
    /// </summary>
    int? nextLegacy, nextDurable;
    /// <summary>
    /// generation is bumped by every open, reload and Invalidate so stale async results can be
    /// discarded; ownership is bumped only by Invalidate and is captured by each card when it is
    /// added.
    /// </summary>
    long generation, ownership;
    /// <summary>
    /// While true, the filter SelectionChanged handlers skip their reload.
    /// </summary>
    bool changing;
    readonly ComboBox type = new(), state = new(), book = new();
    readonly StackPanel cards = new() { Spacing = 12 };
    readonly Button earlier = new() { Content = L10n.T("Load more proposals"), IsVisible = false };
    readonly LiveStatusTextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    public Func<LocalPassageContext, Task<bool>>? PrepareAccept { get; set; }
    public Func<Task<bool>>? PrepareSource { get; set; }
    public Func<ILocalLibrary, bool>? OwnsLibrary { get; set; }
    public Func<bool>? OwnsHost { get; set; }
    public event Action? Saved;
    public event Action<Guid, string>? ReferenceRequested;
    public event Action<Guid, Guid?>? SourceRequested;
    public Guid SeriesId => seriesId;
    public IReadOnlyList<ProposalReviewCard> Cards => [.. cards.Children.OfType<ProposalReviewCard>()];
    public bool HasItems => cards.Children.Count > 0;
    public ComboBox TypeFilter => type;
    public ComboBox StateFilter => state;
    public ComboBox BookFilter => book;

    public ProposalQueueView()
    {
        // Retranslation refreshes the combo items under the changing guard so it cannot start a
        // reload.
        LiveTranslation.Observe(this, RefreshPresentation);
        LiveTranslation.SetContent(earlier, () => L10n.T("Load more proposals"));
        var filters = new WrapPanel();
        foreach (var (combo, label) in new[] { (type, "Type"), (book, "Book"), (state, "State") })
        {
            combo.MinWidth = 110; combo.Margin = new Thickness(0, 0, 6, 6);
            LiveTranslation.Name(combo, () => L10n.T(label));
            filters.Children.Add(combo);
        }
        type.ItemsSource = new Filter[]
        {
            new(null, "All types"), new("character", "Character"), new("place", "Place"), new("lore", "Lore"), new("timeline-event", "Timeline"), new("reference-source", "Reference context")
        };
        state.ItemsSource = new Filter[]
        {
            new("pending", "Pending author approval"), new("accepted", "Accepted"), new("dismissed", "Denied"), new(null, "All states")
        };
        // Index 0 is "All types" for type and "Pending author approval" for state.
        type.SelectedIndex = state.SelectedIndex = 0;
        var root = new StackPanel { Spacing = 10, Margin = new Thickness(6) };
        root.Children.Add(filters);
        root.Children.Add(cards);
        root.Children.Add(earlier);
        root.Children.Add(status);
        Content = root;
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        type.SelectionChanged += async (_, _) => { if (!changing) await ReloadAsync(); };
        state.SelectionChanged += async (_, _) => { if (!changing) await ReloadAsync(); };
        book.SelectionChanged += async (_, _) => { if (!changing) await ReloadAsync(); };
        earlier.Click += async (_, _) => await LoadMoreAsync();
    }

    void RefreshPresentation()
    {
        // The previous value is restored rather than cleared, so a refresh running inside another
        // guarded change keeps that change suppressed.
        var was = changing; changing = true;
        try { LiveTranslation.Choices(type); LiveTranslation.Choices(state); LiveTranslation.Choices(book); }
        finally { changing = was; }
    }
    /// <summary>
    /// Maps "accepted" to index 1, "dismissed" to 2 and anything else to pending, and resets type
    /// and book to their first item; no reload runs here because changing is set.
    /// </summary>
    public void ShowState(string proposalState) { changing = true; state.SelectedIndex = proposalState == "accepted" ? 1 : proposalState == "dismissed" ? 2 : 0; type.SelectedIndex = book.SelectedIndex = 0; changing = false; }
    public void Invalidate()
    {
        // Bumping ownership makes CanAct false on every existing card, and the null library makes
        // later reloads return early.
        generation++; ownership++; library = null; seriesId = Guid.Empty; durable = []; legacy.Clear(); cards.Children.Clear();
        nextDurable = nextLegacy = null; earlier.IsVisible = false; status.Text = "";
    }
    public async Task OpenAsync(ILocalLibrary sourceLibrary, Guid series, string? kind = null, Guid? selectedBook = default)
    {
        // Reopening the same library, series and area keeps the loaded data and the current book
        // and type selections; any difference starts from an empty queue.
        var sameLibrary = ReferenceEquals(library, sourceLibrary) && seriesId == series
            && kind == areaKind;
        if (!sameLibrary) { cards.Children.Clear(); durable = []; legacy.Clear(); nextDurable = nextLegacy = null; }
        var oldBook = sameLibrary ? (book.SelectedItem as Filter)?.Key : null;
        // On a fresh open the requested area kind becomes the initial type filter.
        var oldType = sameLibrary ? (type.SelectedItem as Filter)?.Key : kind;
        var version = ++generation;
        library = sourceLibrary; seriesId = series;
        areaKind = kind;
        var books = (await sourceLibrary.ListBooksAsync()).Where(b => b.SeriesId == series).OrderBy(b => b.SortOrder).ToArray();
        // A newer open, reload or Invalidate began during the book query, so this one stops.
        if (version != generation) return;
        changing = true;
        // Book titles are shown as written; only "All books" is translated.
        book.ItemsSource = new[] { new Filter(null, "All books") }.Concat(books.Select(b => new Filter(b.Id.ToString(), b.Title, false))).ToArray();
        // An explicit selectedBook wins over the previous selection, and an unknown or removed
        // book falls back to "All books".
        book.SelectedItem = book.Items.OfType<Filter>().FirstOrDefault(b => b.Key == (selectedBook?.ToString() ?? oldBook)) ?? book.Items[0];
        // In a lore area a "lore" type maps to the null key, "All types", because Matches already
        // limits that area to place and lore; any other kind, e.g. "character", selects its own
        // entry.
        type.SelectedItem = type.Items.OfType<Filter>().FirstOrDefault(t => t.Key == (oldType == "lore" && areaKind == "lore" ? null : oldType)) ?? type.Items[0];
        changing = false; await ReloadAsync();
    }
    public async Task ReloadAsync()
    {
        // The generation is bumped before the null check, so even a call with no library
        // supersedes pending work.
        var mine = ++generation; var sourceLibrary = library; if (sourceLibrary is null) return;
        var series = seriesId; var selectedState = (state.SelectedItem as Filter)?.Key;
        var selectedBook = Guid.TryParse((book.SelectedItem as Filter)?.Key, out var v) ? v : (Guid?)null;
        try
        {
            // A queue library pages and filters on its side, 20 at a time from offset 0; a plain
            // continuity library returns its whole list with no next offset and is filtered only
            // by Matches.
            var newPage = sourceLibrary is ILocalProposalQueueLibrary queue
                ? await queue.ListContinuityProposalsPageAsync(series, 0, 20, selectedState, selectedBook, (type.SelectedItem as Filter)?.Key)
                : new LocalContinuityProposalPage(sourceLibrary is ILocalContinuityLibrary c ? await c.ListContinuityProposalsAsync(series) : [], null);
            var records = newPage.Items;
            // Without the agent interface the reference source contributes an empty, final page.
            var page = sourceLibrary is ILocalAgentProposalLibrary
                ? await ((ILocalAgentProposalLibrary)sourceLibrary).ListAgentReferenceProposalsPageAsync(series, 0, 20, selectedState, selectedBook, kind: (type.SelectedItem as Filter)?.Key)
                : new LocalAgentReferencePage([], null);
            // Both awaits must finish before the state is replaced, so a reload superseded during
            // either one leaves the current cards untouched.
            if (mine != generation || sourceLibrary != library) return;
            durable = records; nextDurable = newPage.NextOffset;
            legacy.Clear();
            legacy.AddRange(page.Items); nextLegacy = page.NextOffset;
            Render();
            // The empty-result message is bound as live text so it retranslates; it clears once
            // any card exists.
            LiveTranslation.SetText(status, () => HasItems ? "" : L10n.T("No proposals match these filters."));
        }
        catch (Exception error)
        {
            // Errors from a superseded reload are not shown.
            if (mine == generation)
                LiveTranslation.SetText(status, () => L10n.Error(error).ToString());
        }
    }
    async Task LoadMoreAsync()
    {
        var sourceLibrary = library; if (sourceLibrary is null) return;
        // The generation is read without bumping it, so a filter change or reload during paging
        // cancels this append.
        var version = generation;
        try
        {
            if (sourceLibrary is ILocalProposalQueueLibrary queue && nextDurable is { } offset)
            {
                var page = await queue.ListContinuityProposalsPageAsync(seriesId, offset, 20,
                    (state.SelectedItem as Filter)?.Key,
                    Guid.TryParse((book.SelectedItem as Filter)?.Key, out var v) ? v : null,
                    (type.SelectedItem as Filter)?.Key);
                if (version != generation || sourceLibrary != library) return;
                // DistinctBy drops proposals repeated when offset paging overlaps, keeping the
                // first copy.
                durable = durable.Concat(page.Items).DistinctBy(p => p.Id).ToArray(); nextDurable = page.NextOffset;
            }
            if (sourceLibrary is ILocalAgentProposalLibrary agent && nextLegacy is { } nextLegacyValue)
            {
                var page = await agent.ListAgentReferenceProposalsPageAsync(
                    seriesId, nextLegacyValue, 20,
                    (state.SelectedItem as Filter)?.Key,
                    Guid.TryParse((book.SelectedItem as Filter)?.Key, out var v) ? v : null,
                    kind: (type.SelectedItem as Filter)?.Key);
                if (version != generation || sourceLibrary != library) return;
                legacy.AddRange(page.Items); nextLegacy = page.NextOffset;
            }
            Render();
        }
        catch (Exception error)
        {
            if (version == generation)
                LiveTranslation.SetText(status, () => L10n.Error(error).ToString());
        }
    }
    /// <summary>
    /// Applied client-side to both sources; a null filter key matches anything.
    /// </summary>
    bool Matches(string kind, Guid? bookId, string proposalState)
    {
        var selectedType = (type.SelectedItem as Filter)?.Key;
        var wanted = (state.SelectedItem as Filter)?.Key;
        var bookKey = (book.SelectedItem as Filter)?.Key;
        return (selectedType is null || kind == selectedType)
            && (areaKind != "lore" || kind is "place" or "lore")
            && (wanted is null || proposalState == wanted)
            && (bookKey is null || bookId?.ToString() == bookKey);
    }
    void Render()
    {
        // Every render rebuilds all cards, continuity proposals first and then agent reference
        // proposals.
        cards.Children.Clear();
        if (library is not { } sourceLibrary) return;
        foreach (var proposal in durable.Where(p => Matches(p.Kind, p.BookId, p.State)))
            Add(new ProposalReviewCard(sourceLibrary, proposal));
        foreach (var proposal in legacy.Where(p => Matches(p.Proposal.EntryType, p.BookId, p.Proposal.State)))
            Add(new ProposalReviewCard(sourceLibrary, proposal));
        // The load-more button stays while either source still reports a next offset.
        earlier.IsVisible = nextDurable is not null || nextLegacy is not null;
    }
    void Add(ProposalReviewCard card)
    {
        // Library, series, host check and ownership are captured now, so the card acts only while
        // the view still presents what it presented at creation.
        var sourceLibrary = library; var series = seriesId; var hostOwner = OwnsHost; var presentation = ownership;
        // OwnsLibrary is read on each call, while OwnsHost was captured when the card was added;
        // an unset delegate counts as owning.
        card.CanAct = () => presentation == ownership && (hostOwner?.Invoke() ?? true)
            && ReferenceEquals(sourceLibrary, library) && series == seriesId
            && sourceLibrary is not null && (OwnsLibrary?.Invoke(sourceLibrary) ?? true);
        card.Reconsidered = state => { if (card.CanAct()) ShowState(state); };
        card.StatusChanged = text => { if (card.CanAct()) status.Text = text; };
        // With no handler set, preparation succeeds by default.
        card.PrepareAccept = context => PrepareAccept?.Invoke(context) ?? Task.FromResult(true);
        card.PrepareSource = () => PrepareSource?.Invoke() ?? Task.FromResult(true);
        card.OpenReference = (id, kind) => { if (card.CanAct()) ReferenceRequested?.Invoke(id, kind); return Task.CompletedTask; };
        card.OpenSource = (id, chapter) => { if (card.CanAct()) SourceRequested?.Invoke(id, chapter); };
        // After a change the host is told first and the queue then reloads, which replaces this
        // card.
        card.Changed = async () =>
        {
            if (!card.CanAct()) return;
            Saved?.Invoke(); await ReloadAsync();
        };
        cards.Children.Add(card);
    }

    sealed record Filter(string? Key, string Label, bool Translate = true)
    {
        /// <summary>
        /// The combo boxes display items through ToString, so built-in labels follow the current
        /// language while book titles stay as given.
        /// </summary>
        public override string ToString() => Translate ? L10n.T(Label) : Label;
    }
}
