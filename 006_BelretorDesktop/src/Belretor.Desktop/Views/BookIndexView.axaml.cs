/*
 * Shows a series-scoped continuity index with three areas (chapters, characters and lore) and lets
 * the user browse, search, view and edit reference entries held by an ILocalLibrary. OpenAsync
 * loads a scope's entries, and ShowList, Filter, ShowProfileAsync, BeginEdit and SaveAsync then
 * switch the shared list, profile and editor panels by updating the same selection and editing
 * fields. Each asynchronous step records the generation counter and checks it again through
 * Current, so it drops results once a newer open has happened, the control has been detached, or
 * the host no longer owns the library. CanLeaveAsync must approve any navigation away from an
 * editor with unsaved changes. Work the control cannot do itself is raised as events for the host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;
using static Belretor.Desktop.Localization.L10n;

namespace Belretor.Desktop.Views;

/// <summary>An end-to-end local continuity index backed by durable library entities.</summary>
public partial class BookIndexView : UserControl
{
    /// <summary>
    /// The scope's library, series and optional book, plus its loaded entries; OpenAsync sets all
    /// four together once the entry list has loaded.
    /// </summary>
    private ILocalLibrary? library;
    private LocalSeries? series;
    private LocalBook? book;
    private IReadOnlyList<LocalBibleEntry> entries = Array.Empty<LocalBibleEntry>();
    private LocalBibleEntry? selected;
    /// <summary>
    /// Bumped by OpenAsync and on detach, so earlier async work that recorded an older value sees a
    /// mismatch and stops.
    /// </summary>
    private long generation;
    /// <summary>
    /// Bumped whenever the profile is left or replaced, which cancels appearance loading still
    /// running in ShowProfileAsync.
    /// </summary>
    private long profileGeneration;
    /// <summary>
    /// Numbers OpenAsync calls so that only the latest one continues past the leave confirmation.
    /// </summary>
    private long openingRequest;
    /// <summary>
    /// Set while lists are filled or selected in code, so selection handlers don't treat those
    /// changes as user picks.
    /// </summary>
    private bool changing;
    private bool editing;
    private bool saving;
    private int pendingCount;
    private bool pendingMore;
    private readonly ListBox defaultChapters = new();
    /// <summary>
    /// ToString returns the translated label, so the kind selector shows localized text while Kind
    /// holds the stored entry type.
    /// </summary>
    private sealed record KindChoice(string Kind, string Label)
    {
        public override string ToString() => T(Label);
    }

    /// <summary>Gets the selected index area.</summary>
    public BookIndexArea Area { get; private set; }
    /// <summary>Gets or sets whether a library still owns the visible index.</summary>
    public Func<ILocalLibrary, bool>? OwnsLibrary { get; set; }
    /// <summary>Gets the visible series identity.</summary>
    public Guid? SeriesId => series?.Id;
    /// <summary>Gets the visible book identity, if any.</summary>
    public Guid? BookId => book?.Id;
    /// <summary>Gets the selected entry.</summary>
    public LocalBibleEntry? SelectedEntry => selected;
    /// <summary>Gets whether the index is shown with the keyboard in it.</summary>
    public bool IsOpen => IsEffectivelyVisible && IsKeyboardFocusWithin;
    /// <summary>Something is being saved.</summary>
    public bool IsBusy => saving;
    /// <summary>A chapter should be opened.</summary>
    public event Action<LocalChapterSummary>? ChapterRequested;
    /// <summary>The active book's chapter should be created.</summary>
    public event Action? NewChapterRequested;
    /// <summary>The index should use a book within its current series.</summary>
    public event Action? ChooseBookRequested;
    /// <summary>A saved entry should be discussed.</summary>
    public event Action<LocalBibleEntry>? DiscussRequested;
    /// <summary>Evidence for a saved entry should be shown.</summary>
    public event Action<LocalBibleEntry>? EvidenceRequested;

    /// <summary>Gets or sets the service-backed selected-reference presenter.</summary>
    public Func<Control, string, Task<bool>>? PresentReference { get; set; }

    /// <summary>
    /// Picks one of three routes: if the details panel is already inside a ReportWindow it only
    /// updates the title; otherwise a host-supplied PresentReference gets the panel; otherwise the
    /// panel is moved into a new modal ReportWindow.
    /// </summary>
    private async Task PresentDetailsAsync()
    {
        if (TopLevel.GetTopLevel(IndexDetails) is ReportWindow panel)
        {
            panel.Title = selected?.Title ?? T(Area == BookIndexArea.Characters ? "Add character" : "Add lore");
            return;
        }
        var title = selected?.Title ?? T(Area == BookIndexArea.Characters ? "Add character" : "Add lore");
        if (PresentReference is not null)
        {
            await PresentReference(IndexDetails, title);
            return;
        }
        if (TopLevel.GetTopLevel(this) is not Window owner)
            return;
        // The panel has to leave the dock before the window can take it, because an Avalonia
        // control can have only one parent.
        IndexDetailsDock.Content = null;
        var window = new ReportWindow(IndexDetails, title, CanLeaveAsync);
        window.Closed += (_, _) => RestoreDetails();
        // The dialog's task is not awaited, so the caller continues as soon as the window opens;
        // RestoreDetails runs on close.
        window.ShowDialog(owner);
    }

    /// <summary>Puts the selected-reference panel back above the list.</summary>
    public void RestoreDetails()
    {
        // Re-docks the panel only after its window has let go of it.
        if (IndexDetails.Parent is null)
            IndexDetailsDock.Content = IndexDetails;
        ShowList();
    }

    /// <summary>The local library changed and status should refresh.</summary>
    public event Action? Saved;
    /// <summary>The selected-book index should close.</summary>
    public event Action? CloseRequested;
    /// <summary>Saved Characters or Lore entries should become an audit.</summary>
    public event Action<string>? PendingReviewRequested;
    /// <summary>Reports an unrecoverable local error.</summary>
    public event Action<string>? Error;

    /// <summary>Collapses book/chapter controls and makes the reference list the full workspace body.</summary>
    public void UseSeriesNavigation()
    {
        // Hides the container that holds the area buttons, then stacks the add button, pending
        // button and entry list so the list fills the remaining row.
        if (IndexChaptersButton.Parent is Control fixedAreas)
            fixedAreas.IsVisible = false;
        IndexChaptersButton.IsVisible = false;
        if (Content is Grid chrome)
            chrome.RowSpacing = 0;
        IndexList.RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*");
        Grid.SetRow(IndexAddButton, 1);
        Grid.SetRow(IndexPendingButton, 2);
        Grid.SetRow(IndexEntries, 3);
        IndexSearch.Width = 400;
        IndexSearch.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
    }

    /// <summary>Gets or replaces exactly one selected-chapter presentation.</summary>
    public Control? ChaptersContent
    {
        get => IndexChapterHost.Content as Control;
        // A null value restores the built-in chapter list, so the host always has a chapter
        // presentation.
        set => IndexChapterHost.Content = value ?? defaultChapters;
    }

    /// <summary>
    /// True only while editing and some field differs from the selected entry; for a new entry the
    /// baseline is blank text and the area's default type, so an untouched new Characters draft of
    /// kind "character" is not dirty.
    /// </summary>
    private bool Dirty => editing && ((IndexName.Text ?? "") != (selected?.Title ?? "")
        || (IndexNotes.Text ?? "") != (selected?.BodyMarkdown ?? "")
        || (IndexAliases.Text ?? "") != (selected?.Aliases ?? "")
        || EntryType != (selected?.EntryType ?? (Area == BookIndexArea.Characters ? "character" : "lore")));

    /// <summary>
    /// Uses the kind chosen in the selector, falling back to "character" in the Characters area and
    /// "lore" everywhere else.
    /// </summary>
    private string EntryType => (IndexKind.SelectedItem as KindChoice)?.Kind
        ?? (Area == BookIndexArea.Characters ? "character" : "lore");

    public BookIndexView()
    {
        InitializeComponent(true);
        IndexChapterHost.Content = defaultChapters;
        // Detaching invalidates all pending loads and profile work, so none of it writes into the
        // control later.
        DetachedFromVisualTree += (_, _) => { generation++; profileGeneration++; };
        defaultChapters.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<LocalChapterSummary>((chapter, _) =>
            new TextBlock { Text = chapter?.Title, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(8) });
        defaultChapters.SelectionChanged += (_, _) =>
        {
            // Only user picks raise ChapterRequested; OpenAsync sets the selection with changing
            // on.
            if (!changing && defaultChapters.SelectedItem is LocalChapterSummary chapter)
                ChapterRequested?.Invoke(chapter);
        };
        IndexChaptersButton.Click += async (_, _) => await SelectAreaAsync(BookIndexArea.Chapters);
        IndexCharactersButton.Click += async (_, _) => await SelectAreaAsync(BookIndexArea.Characters);
        IndexLoreButton.Click += async (_, _) => await SelectAreaAsync(BookIndexArea.Lore);
        IndexCloseButton.Click += async (_, _) => { if (await CanLeaveAsync()) CloseRequested?.Invoke(); };
        IndexNewChapterButton.Click += (_, _) => NewChapterRequested?.Invoke();
        IndexChooseBookButton.Click += (_, _) => ChooseBookRequested?.Invoke();
        IndexSearch.TextChanged += (_, _) => Filter();
        IndexEntries.SelectionChanged += async (_, _) =>
        {
            if (changing || saving || IndexEntries.SelectedItem is not LocalBibleEntry next)
                return;
            // The generation is recorded before the possible discard dialog, so a pick made before
            // a reopen is dropped if an open finishes while the dialog is up.
            var version = generation;
            if (await CanLeaveAsync() && version == generation)
                await ShowProfileAsync(next);
        };
        IndexAddButton.Click += async (_, _) =>
        {
            var version = generation;
            if (await CanLeaveAsync() && version == generation)
            {
                BeginEdit(null);
                await PresentDetailsAsync();
                IndexName.Focus();
            }
        };
        IndexEditButton.Click += async (_, _) =>
        {
            if (selected is not null)
            {
                BeginEdit(selected);
                await PresentDetailsAsync();
                IndexName.Focus();
            }
        };
        IndexSaveButton.Click += async (_, _) => await SaveAsync();
        // Cancelling an existing entry's edit returns to its profile; cancelling a new draft
        // returns to the list and closes the hosting ReportWindow, if there is one.
        IndexCancelButton.Click += async (_, _) =>
        {
            if (saving)
                return;
            editing = false;
            if (selected is not null)
                await ShowProfileAsync(selected);
            else
            {
                ShowList();
                if (TopLevel.GetTopLevel(IndexDetails) is ReportWindow panel)
                    await panel.RequestCloseAsync();
            }
        };
        IndexProfileBack.Click += (_, _) => ShowList();
        IndexDiscussButton.Click += (_, _) => { if (selected is not null) DiscussRequested?.Invoke(selected); };
        IndexEvidenceButton.Click += (_, _) => { if (selected is not null) EvidenceRequested?.Invoke(selected); };
        IndexPendingButton.Click += (_, _) => PendingReviewRequested?.Invoke(Area == BookIndexArea.Characters ? "character" : "lore");
        // BeginEdit selects from exactly these three kinds.
        IndexKind.ItemsSource = new[] { new KindChoice("character", "Character"), new KindChoice("place", "Place"), new KindChoice("lore", "Lore") };
        LiveTranslation.Observe(this, Translate);
        Translate();
    }

    /// <summary>
    /// Work is current only if no open has happened since version, the same library instance and
    /// series id are still shown, and the host has not disowned the library (a null OwnsLibrary
    /// counts as owning).
    /// </summary>
    private bool Current(ILocalLibrary owner, Guid id, long version) => version == generation
        && ReferenceEquals(library, owner) && series?.Id == id && OwnsLibrary?.Invoke(owner) != false;

    /// <summary>Opens the durable scoped index with one current chapter presentation.</summary>
    public async Task<BookIndexOpenResult> OpenAsync(ILocalLibrary source, LocalSeries value,
        LocalBook? selectedBook, IReadOnlyList<LocalChapterSummary> chapters,
        Guid? selectedChapterId)
    {
        // The book must belong to the series and every chapter to that book; with no book, any
        // chapter whose BookId isn't null fails the check.
        if ((selectedBook is not null && selectedBook.SeriesId != value.Id)
            || chapters.Any(c => c.BookId != selectedBook?.Id))
            throw new InvalidDataException("The index belongs to another book or series.");
        var request = ++openingRequest;
        var priorGeneration = generation;
        var same = ReferenceEquals(library, source) && series?.Id == value.Id;
        // Only a change of scope asks to discard unsaved edits; reopening the same scope keeps the
        // editor. A newer OpenAsync call, or a generation change while the dialog was open, ends
        // this call as Failed.
        if (!same && !await CanLeaveAsync() || request != openingRequest
            || priorGeneration != generation)
            return BookIndexOpenResult.Failed;
        // From here on, every earlier async operation counts as stale.
        var version = ++generation;
        IReadOnlyList<LocalBibleEntry> loaded;
        try
        {
            loaded = await source.ListBibleEntriesAsync(value.Id);
        }
        catch (Exception ex) when (ex is ObjectDisposedException or OperationCanceledException
            || version != generation)
        {
            return BookIndexOpenResult.Failed;
        }
        catch (Exception ex)
        {
            if (version == generation)
                Error?.Invoke(L10n.Error(ex).ToString());
            // Other load errors are reported, and for the same scope the previous entries stay on
            // screen, so the result is KeptPrevious.
            return same ? BookIndexOpenResult.KeptPrevious : BookIndexOpenResult.Failed;
        }
        if (version != generation)
            return BookIndexOpenResult.Failed;
        library = source; series = value; book = selectedBook; entries = loaded;
        // Only a new scope clears the selection, the edit state and the search text.
        if (!same)
        {
            selected = null;
            editing = false;
            IndexSearch.Text = "";
        }
        changing = true;
        try
        {
            // Chapters are shown in SortOrder; an unknown selectedChapterId leaves nothing
            // selected.
            defaultChapters.ItemsSource = chapters.OrderBy(c => c.SortOrder).ToArray();
            defaultChapters.SelectedItem = chapters.FirstOrDefault(c => c.Id == selectedChapterId);
        }
        finally { changing = false; }
        // A new chapter can only be created in a known book while the built-in chapter list is
        // shown.
        IndexNewChapterButton.IsVisible = selectedBook is not null && ChaptersContent == defaultChapters;
        IndexScopeTitle.Text = value.Title;
        Translate();
        // On a same-scope reopen, a previously shown entry is shown again from the fresh data; if
        // it is gone, the list is shown instead.
        if (!editing)
        {
            var prior = selected;
            if (prior is not null && loaded.FirstOrDefault(e => e.Id == prior.Id) is { } keep)
                await ShowProfileAsync(keep);
            else
                ShowList();
        }
        await RefreshPendingAsync(source, value.Id, version);
        return BookIndexOpenResult.Opened;
    }

    /// <summary>Reloads the visible scope after a committed agent continuity change.</summary>
    public async Task ReloadAsync()
    {
        // Does nothing before a scope is open or once the host disowns the library.
        if (library is not { } owner || series is not { } scope || OwnsLibrary?.Invoke(owner) == false)
            return;
        var version = generation;
        try
        {
            var refreshed = await owner.ListBibleEntriesAsync(scope.Id);
            if (!Current(owner, scope.Id, version))
                return;
            entries = refreshed;
            Filter();
            // Refreshes an open profile with the reloaded copy of its entry; an open editor is
            // left as it is.
            if (!editing && selected is { } old && refreshed.FirstOrDefault(e => e.Id == old.Id) is { } keep)
                await ShowProfileAsync(keep);
            await RefreshPendingAsync(owner, scope.Id, version);
        }
        catch (Exception ex) when (ex is ObjectDisposedException or OperationCanceledException
            || !Current(owner, scope.Id, version)) { }
        catch (Exception ex) when (Current(owner, scope.Id, version)) { Error?.Invoke(L10n.Error(ex).ToString()); }
    }

    /// <summary>
    /// Switches area after the leave check and can open one entry at once. The entry must fit the
    /// area: Characters needs type "character", other areas take any other type, so a "place" entry
    /// opens under Lore.
    /// </summary>
    public async Task SelectAreaAsync(BookIndexArea area, Guid? entryId = null)
    {
        var version = generation;
        if (!await CanLeaveAsync() || version != generation)
            return;
        Area = area; editing = false; selected = null;
        IndexSearch.Text = "";
        Translate();
        ShowList();
        if (entryId is { } id && entries.FirstOrDefault(e => e.Id == id
            && (area == BookIndexArea.Characters ? e.EntryType == "character" : e.EntryType != "character")) is { } entry)
            await ShowProfileAsync(entry);
        // The pending count depends on the area, so it is fetched again for the new one.
        if (version == generation && library is { } owner && series is { } selectedSeries)
            await RefreshPendingAsync(owner, selectedSeries.Id, version);
    }

    /// <summary>
    /// Refuses while a save is running and allows when nothing is dirty. Otherwise it asks for
    /// confirmation in the window that holds the details panel (or this control); with no window it
    /// refuses. On discard it leaves the editor for the profile or the list.
    /// </summary>
    public async Task<bool> CanLeaveAsync()
    {
        if (saving)
            return false;
        if (!Dirty)
            return true;
        if ((TopLevel.GetTopLevel(IndexDetails) ?? TopLevel.GetTopLevel(this)) is not Window owner)
            return false;
        var discard = await DeskDialogs.ConfirmAsync(owner, T("Unsaved reference"),
            T("Discard your unsaved changes to this reference?"), T("Discard changes"));
        if (discard)
        {
            editing = false;
            if (selected is not null)
                await ShowProfileAsync(selected);
            else
                ShowList();
        }
        return discard;
    }

    private void Translate()
    {
        LiveTranslation.Choices(IndexKind);
        // Exactly one pending item with no further page gets the singular text; otherwise the
        // count carries "+" when more pages exist, so 20 with a next page reads "20+ suggestions
        // to review".
        IndexPendingButton.Content = pendingCount == 1 && !pendingMore
            ? T("1 suggestion to review")
            : F("{0} suggestions to review", pendingCount.ToString(L10n.Current.Culture) + (pendingMore ? "+" : ""));
        IndexChaptersButton.Classes.Set("active", Area == BookIndexArea.Chapters);
        IndexCharactersButton.Classes.Set("active", Area == BookIndexArea.Characters);
        IndexLoreButton.Classes.Set("active", Area == BookIndexArea.Lore);
        IndexSearch.PlaceholderText = T(Area == BookIndexArea.Characters ? "Find a character…" : "Find lore…");
        IndexAddButton.Content = "+ " + T(Area == BookIndexArea.Characters ? "Add character" : "Add lore");
        IndexProfileBack.Content = "‹ " + T("Back to index");
        IndexEditButton.Content = T("Edit notes");
        IndexEditDetails.Header = IndexProfileDetails.Header = T("More details");
        IndexEvidenceButton.Content = T("Sources and facts");
        IndexDiscussButton.Content = T("Discuss in Chat");
        if (selected is not null)
            IndexProfileKind.Text = T(selected.EntryType == "character" ? "Character"
                : selected.EntryType == "place" ? "Place" : "Lore");
    }

    /// <summary>
    /// Keeps the entries of the current area whose title or aliases contain the trimmed query,
    /// ignoring case in the current culture, and sorts them by title with Id breaking ties so equal
    /// titles keep a stable order.
    /// </summary>
    private void Filter()
    {
        var query = (IndexSearch.Text ?? "").Trim();
        // Replacing the items would otherwise raise SelectionChanged and open a profile.
        changing = true;
        try
        {
            IndexEntries.ItemsSource = entries
                .Where(e => Area == BookIndexArea.Characters ? e.EntryType == "character" : e.EntryType != "character")
                .Where(e => query.Length == 0 || e.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                    || e.Aliases.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                .OrderBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase).ThenBy(e => e.Id)
                .ToArray();
        }
        finally { changing = false; }
    }

    private void ShowList()
    {
        // Leaving for the list stops any appearance loading still running for the old profile.
        profileGeneration++;
        editing = false;
        selected = null;
        changing = true;
        try { IndexEntries.SelectedItem = null; } finally { changing = false; }
        IndexProfile.IsVisible = IndexEditor.IsVisible = false;
        IndexChapterView.IsVisible = Area == BookIndexArea.Chapters;
        // The chapter host is visible once a book is chosen or before any library is open; with a
        // library but no book, the choose-book button takes its place.
        IndexChapterHost.IsVisible = book is not null || library is null;
        IndexChooseBookButton.IsVisible = book is null && library is not null;
        IndexList.IsVisible = Area != BookIndexArea.Chapters;
        Filter();
    }

    /// <summary>Opens the selected reference's right-hand edit panel.</summary>
    public void EditSelected()
    {
        if (!saving && selected is not null)
            BeginEdit(selected);
    }

    /// <summary>
    /// Fills the editor from the entry, or blanks it for a new one, with the kind set to the
    /// entry's type or the area default. Single throws unless exactly one of the three choices
    /// matches that kind.
    /// </summary>
    private void BeginEdit(LocalBibleEntry? entry)
    {
        profileGeneration++;
        selected = entry;
        editing = true;
        IndexProfile.IsVisible = false; IndexEditor.IsVisible = true;
        IndexName.Text = entry?.Title ?? ""; IndexNotes.Text = entry?.BodyMarkdown ?? "";
        IndexAliases.Text = entry?.Aliases ?? "";
        var kind = entry?.EntryType ?? (Area == BookIndexArea.Characters ? "character" : "lore");
        IndexKind.SelectedItem = IndexKind.Items.OfType<KindChoice>().Single(c => c.Kind == kind);
        IndexEditDetails.IsExpanded = false;
        IndexName.Focus();
    }

    private async Task SaveAsync()
    {
        // Needs an open scope, an active edit with no save running, and a name that isn't blank.
        if (library is not { } owner || series is not { } scope || saving || !editing || string.IsNullOrWhiteSpace(IndexName.Text))
            return;
        var saveGeneration = generation;
        // Disabling Save and Cancel stops a second save or a cancel while this one runs; finally
        // turns them back on even after a stale return.
        saving = true; IndexSaveButton.IsEnabled = IndexCancelButton.IsEnabled = false;
        try
        {
            // A new entry goes out with a null id and revision 0; an existing one carries its id
            // and current revision.
            var saved = await owner.SaveBibleEntryAsync(new LocalBibleDraft(selected?.Id, scope.Id,
                EntryType, IndexName.Text ?? "", IndexNotes.Text ?? "", IndexAliases.Text ?? "", selected?.Revision ?? 0));
            if (!Current(owner, scope.Id, saveGeneration))
                return;
            editing = false;
            var refreshed = await owner.ListBibleEntriesAsync(scope.Id);
            entries = refreshed;
            if (!Current(owner, scope.Id, saveGeneration))
                return;
            // The view follows the saved entry's type, so a saved "place" entry is shown under
            // Lore.
            Area = saved.EntryType == "character" ? BookIndexArea.Characters : BookIndexArea.Lore;
            Filter();
            await ShowProfileAsync(saved);
            Translate(); Saved?.Invoke();
        }
        catch (Exception ex)
        {
            if (Current(owner, scope.Id, saveGeneration))
                Error?.Invoke(L10n.Error(ex).ToString());
        }
        finally
        {
            saving = false; IndexSaveButton.IsEnabled = IndexCancelButton.IsEnabled = true;
        }
    }

    private async Task ShowProfileAsync(LocalBibleEntry entry)
    {
        // Ignores entries from another series.
        if (library is not { } owner || series is not { } scope
            || entry.SeriesId != scope.Id)
            return;
        var version = generation;
        // This profile's number; the local Current below also requires the same entry to be
        // selected and no edit to be running.
        var profile = ++profileGeneration;
        selected = entry; editing = false;
        IndexProfileName.Text = entry.Title;
        IndexProfileNotes.Text = string.IsNullOrWhiteSpace(entry.BodyMarkdown) ? T("No notes yet.") : entry.BodyMarkdown;
        IndexProfileAliases.Text = entry.Aliases;
        IndexProfileDetails.IsExpanded = false;
        IndexEditor.IsVisible = false;
        IndexProfile.IsVisible = true;
        Translate();
        // The details are presented before the appearance list loads, so the profile shows at
        // once.
        await PresentDetailsAsync();
        bool Current()
            => this.Current(owner, scope.Id, version) && profile == profileGeneration
                && selected?.Id == entry.Id && !editing;
        IndexAppearances.Children.Clear();
        // Appearances exist only for libraries that also implement ILocalContinuityLibrary.
        if (owner is not ILocalContinuityLibrary continuity)
            return;
        if (!Current())
            return;
        try
        {
            var sources = (await continuity.ListReferenceSourcesAsync(scope.Id))
                .Where(s => s.EntryId == entry.Id).ToArray();
            if (!Current())
                return;
            var books = await owner.ListBooksAsync();
            var labels = new List<string>();
            if (!Current())
                return;
            // Uses at most the first 12 sources, skips any whose book lies outside the series, and
            // lists the book's chapters again for each source that names a chapter.
            foreach (var source in sources.Take(12))
            {
                if (books.FirstOrDefault(b => b.Id == source.BookId && b.SeriesId == scope.Id)
                    is not { } sourceBook)
                    continue;
                var chapter = source.ChapterId is { } chapterId
                    ? (await owner.ListChaptersAsync(sourceBook.Id)).FirstOrDefault(c => c.Id == chapterId)
                    : null;
                if (!Current())
                    return;
                // The label is the book title, plus " · " and the chapter title when a chapter was
                // found.
                labels.Add(sourceBook.Title + (chapter is null ? "" : " · " + chapter.Title));
            }
            if (!Current())
                return;
            // Sources in the same book and chapter produce one label.
            foreach (var label in labels.Distinct())
            {
                var text = new TextBlock { Text = label, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 11 };
                text.Classes.Add("muted");
                IndexAppearances.Children.Add(text);
            }
        }
        catch (Exception ex)
        {
            if (Current())
                Error?.Invoke(L10n.Error(ex).ToString());
        }
    }

    /// <summary>
    /// Counts pending suggestions for the current area from up to three first pages of 20 items:
    /// continuity proposals of the area's kind, agent reference proposals (with "lore-area" used
    /// for lore), and, for lore only, place proposals. For example, 20 durable items with a next
    /// page plus 3 agent items show as "23+".
    /// </summary>
    private async Task RefreshPendingAsync(ILocalLibrary owner, Guid id, long version)
    {
        if (!Current(owner, id, version))
            return;
        var kind = Area == BookIndexArea.Characters ? "character" : "lore";
        var count = 0;
        var more = false;
        try
        {
            // Libraries without a proposal queue give a count of zero, which hides the button.
            if (owner is ILocalProposalQueueLibrary queue)
            {
                var durable = await queue.ListContinuityProposalsPageAsync(id, 0, 20, "pending",
                    kind: kind);
                if (!Current(owner, id, version))
                    return;
                var legacy = await queue.ListAgentReferenceProposalsPageAsync(id, 0, 20, "pending",
                    null, kind: kind == "lore" ? "lore-area" : kind);
                if (!Current(owner, id, version))
                    return;
                var places = kind == "lore"
                    ? await queue.ListContinuityProposalsPageAsync(id, 0, 20, "pending", kind: "place")
                    : new LocalContinuityProposalPage(Array.Empty<LocalContinuityProposal>(), null);
                count = durable.Items.Count + legacy.Items.Count + places.Items.Count;
                more = durable.NextOffset.HasValue || legacy.NextOffset.HasValue || places.NextOffset.HasValue;
            }
        }
        catch (Exception ex) when (ex is ObjectDisposedException or OperationCanceledException
            || !Current(owner, id, version))
        {
            return;
        }
        // The result is also dropped if the area changed while the queries ran, because its count
        // would belong to the wrong kind.
        if (!Current(owner, id, version)
            || kind != (Area == BookIndexArea.Characters ? "character" : "lore"))
            return;
        pendingCount = count;
        pendingMore = more;
        IndexPendingButton.IsVisible = count > 0;
        Translate();
    }
}
