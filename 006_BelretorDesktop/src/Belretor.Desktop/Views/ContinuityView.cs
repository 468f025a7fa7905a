/*
 * Runs a continuity editor for one series, covering character and lore reference entries, a
 * timeline, and an agent panel for questions and timeline suggestions. The constructor wires each
 * control to a handler. Navigation, selection and new-entry actions first pass through
 * CanLeaveAsync, so unsaved edits are either confirmed as discarded or kept. OpenAsync binds the
 * library and series, drops per-series drafts when either changes, reloads, and can schedule a
 * scroll to a requested entry once layout has run. The `changing` flag mutes selection handlers
 * during code-driven changes, and the `opening` counter lets stale opens drop their work.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class ContinuityView : UserControl
{
    private ILocalLibrary? library;
    private ILocalContinuityLibrary? continuity;
    private Guid seriesId;
    /// <summary>
    /// Holds one of "characters", "lore" or "timeline", as set by the area buttons, and is replaced
    /// by OpenAsync's destination.
    /// </summary>
    private string area = "characters";
    /// <summary>
    /// OpenAsync resets this to 1 whenever the series, the library instance or the area changes,
    /// and keeps it otherwise.
    /// </summary>
    private int legacyProposalPages = 1;
    private IReadOnlyList<LocalBibleEntry> references = Array.Empty<LocalBibleEntry>();
    private IReadOnlyList<LocalTimelineEvent> events = Array.Empty<LocalTimelineEvent>();
    private IReadOnlyList<LocalBook> books = Array.Empty<LocalBook>();
    private LocalBibleEntry? reference;
    private LocalTimelineEvent? timelineEvent;
    /// <summary>
    /// Set while code itself changes a selection or refreshes choices, so the entry-list and
    /// book-picker handlers ignore the events this causes.
    /// </summary>
    private bool changing;
    private bool busy;
    private bool agentAvailable;
    private bool analysisRunning;
    /// <summary>
    /// Incremented by each OpenAsync; a captured value that no longer matches means a later open
    /// has begun.
    /// </summary>
    private long opening;
    /// <summary>
    /// Detaches a pending reveal; OpenAsync invokes it first so an older open cannot scroll the
    /// list.
    /// </summary>
    private Action? cancelEntryReveal;
    private readonly Dictionary<Guid, CheckBox> linkChecks = [];
    /// <summary>
    /// SetAgentAvailable and SetAnalysisStatus keep the visibility and enabled state of these
    /// buttons in step.
    /// </summary>
    private readonly List<Button> timelineRetryButtons = [];
    private readonly Dictionary<Guid, ProposalCardDraft> proposalDrafts = [];
    private readonly Dictionary<Guid, KnowledgeDraft> knowledgeDrafts = [];
    private long knowledgeRenderVersion;

    public event Action? BookshelfRequested;
    public event Action? WritingRequested;
    public event Action? AgentSetupRequested;
    public event Action? StopRequested;
    public event Action? Saved;
    public Func<Task<bool>>? PrepareProposalSource { get; set; }
    public Func<ILocalLibrary, bool>? OwnsLibrary { get; set; }
    public event Action<Guid, Guid?>? SourceRequested;
    public event Action<Guid, IReadOnlyList<Guid>>? TimelineAnalysisRequested;
    public event Action<Guid, string, string>? AgentRequestRequested;
    public event Action<Guid, IReadOnlyList<Guid>, Guid>? TimelineRetryRequested;

    public Guid SeriesId => seriesId;
    // Forgets the shown series when its window closes, so late loads are dropped and the next open starts afresh.
    public void SelectSeries(Guid id) => seriesId = id;
    public bool IsBusy => busy;
    public string AnalysisStatus => Status.Text ?? "";
    public string Area => area;

    public ContinuityView()
    {
        InitializeComponent();
        LiveTranslation.Observe(this, RefreshPresentation);
        ContinuityBookshelfButton.Click += async (_, _) =>
        {
            if (await CanLeaveAsync()) BookshelfRequested?.Invoke();
        };
        ContinuityWritingButton.Click += async (_, _) =>
        {
            if (await CanLeaveAsync()) WritingRequested?.Invoke();
        };
        ContinuityCharactersButton.Click += async (_, _) => await ChangeAreaAsync("characters");
        ContinuityLoreButton.Click += async (_, _) => await ChangeAreaAsync("lore");
        ContinuityTimelineButton.Click += async (_, _) => await ChangeAreaAsync("timeline");
        Search.TextChanged += (_, _) => Filter();
        Entries.SelectionChanged += async (_, _) =>
        {
            // Ignored while code changes the selection or while a guarded action runs.
            if (changing || busy) return;
            // Read before the await so the load uses the item the user picked.
            var next = Entries.SelectedItem;
            if (!await CanLeaveAsync())
            {
                // The user kept their edits, so the previous selection is put back (the reference
                // if set, else the timeline event), with `changing` set so this does not re-enter
                // the handler.
                changing = true;
                Entries.SelectedItem = reference as object ?? timelineEvent;
                changing = false;
                return;
            }
            await LoadSelectionAsync(next);
        };
        NewButton.Click += async (_, _) =>
        {
            if (!await CanLeaveAsync()) return;
            // Clears the selection without triggering the handler, then loads a blank entry and
            // focuses its title.
            changing = true;
            Entries.SelectedItem = null;
            changing = false;
            await LoadSelectionAsync(null);
            EntryTitle.Focus();
        };
        ApproveContextButton.Click += async (_, _) => await GuardAsync(() => ReconcileSavedContextAsync(true));
        RevokeContextButton.Click += async (_, _) => await GuardAsync(() => ReconcileSavedContextAsync(false));
        SaveButton.Click += async (_, _) => await GuardAsync(SaveAsync);
        DeleteEventButton.Click += async (_, _) => await GuardAsync(DeleteEventAsync);
        EarlierButton.Click += async (_, _) => await GuardAsync(() => MoveEventAsync(-1));
        LaterButton.Click += async (_, _) => await GuardAsync(() => MoveEventAsync(1));
        EventOpenSourceButton.Click += async (_, _) =>
        {
            // Acts only when the event has a book; its chapter may be null and is passed through
            // as is.
            if (timelineEvent?.BookId is Guid bookId && await CanLeaveAsync())
                SourceRequested?.Invoke(bookId, timelineEvent?.ChapterId);
        };
        SourceBook.SelectionChanged += async (_, _) =>
        {
            if (!changing) await LoadChaptersAsync(SourceBook, SourceChapter);
        };
        EventBook.SelectionChanged += async (_, _) =>
        {
            if (!changing) await LoadChaptersAsync(EventBook, EventChapter);
        };
        ConfirmSourceButton.Click += async (_, _) => await GuardAsync(ConfirmSourceAsync);
        SuggestTimelineButton.Click += async (_, _) => await GenerateProposalsAsync();
        ContinuityAgentSetupButton.Click += (_, _) => AgentSetupRequested?.Invoke();
        ContinuityStopButton.Click += (_, _) => StopRequested?.Invoke();
        ContinuityQuestion.TextChanged += (_, _) => UpdateSend();
        ContinuitySendButton.Click += (_, _) =>
        {
            // Re-checks the same conditions as UpdateSend at click time and sends the trimmed
            // question.
            if (agentAvailable && !analysisRunning && !string.IsNullOrWhiteSpace(ContinuityQuestion.Text))
                AgentRequestRequested?.Invoke(seriesId, area, ContinuityQuestion.Text.Trim());
        };
        ContinuityComposerSetupButton.Click += (_, _) => AgentSetupRequested?.Invoke();
        // The view starts with the agent unavailable: suggestions hidden, setup buttons shown,
        // send disabled.
        SetAgentAvailable(false);
    }

    private void RefreshPresentation()
    {
        // Saves and restores the previous value so a refresh during a code-driven change does not
        // end that change early.
        var wasChanging = changing;
        changing = true;
        try
        {
            foreach (var box in new[] { SourceBook, SourceChapter, EventBook, EventChapter })
                LiveTranslation.Choices(box);
            foreach (var draft in knowledgeDrafts.Values) draft.RefreshPresentation();
            // Only the combo boxes named KnowledgeCharacterLink inside the evidence cards are
            // refreshed.
            foreach (var box in ExtractedEvidenceCards.GetLogicalDescendants().OfType<ComboBox>()
                         .Where(c => c.Name == "KnowledgeCharacterLink"))
                LiveTranslation.Choices(box);
        }
        finally
        {
            changing = wasChanging;
        }
    }

    public async Task OpenAsync(ILocalLibrary localLibrary, LocalSeries series, string destination = "characters",
        Guid? entryId = null)
    {
        // For example, two quick opens capture 1 and 2. When the first reload finishes, `opening`
        // is 2, so that open returns without revealing anything.
        var version = ++opening;
        knowledgeRenderVersion++;
        cancelEntryReveal?.Invoke();
        // Drafts and agent text survive a reopen of the same series in the same library instance,
        // even when the area changes.
        if (seriesId != series.Id || !ReferenceEquals(library, localLibrary))
        {
            proposalDrafts.Clear();
            knowledgeDrafts.Clear();
            ContinuityAgentReply.Text = "";
            ContinuityQuestion.Text = "";
        }
        // The proposal page count also resets when only the area changes.
        if (seriesId != series.Id || !ReferenceEquals(library, localLibrary) || area != destination) legacyProposalPages = 1;
        library = localLibrary;
        // This is null when the library does not implement ILocalContinuityLibrary.
        continuity = localLibrary as ILocalContinuityLibrary;
        seriesId = series.Id;
        // Passed as a delegate so the title can be rebuilt; a standalone series gets the formatted
        // book-continuity title.
        LiveTranslation.SetText(SeriesTitle, () => series.IsStandalone
            ? L10n.F("{0} · Book continuity", series.Title)
            : series.Title);
        area = destination;
        reference = null;
        timelineEvent = null;
        await ReloadAsync(entryId);
        // Stops if a newer open started during the reload, or if no entry was requested.
        if (version != opening || !entryId.HasValue) return;
        RevealRequestedEntry(localLibrary, series.Id, destination, entryId.Value, version);
    }

    private void RevealRequestedEntry(ILocalLibrary requestedLibrary, Guid requestedSeries, string requestedArea, Guid id, long version)
    {
        // This is null when the view is not hosted in a Window; the close hook is then skipped.
        var owner = TopLevel.GetTopLevel(this) as Window;
        EventHandler? reveal = null;
        // Runs on every layout pass and scrolls only while this open, library, series and area
        // still match. It then detaches itself and the close hook.
        reveal = (_, _) =>
        {
            if (version != opening || !ReferenceEquals(library, requestedLibrary) ||
                seriesId != requestedSeries || area != requestedArea) return;
            LayoutUpdated -= reveal;
            if (owner is not null) owner.Closed -= closed;
            cancelEntryReveal = null;
            // Scrolls to whichever of the reference or the timeline event is currently set.
            if ((reference as object ?? timelineEvent) is { } entry) Entries.ScrollIntoView(entry);
        };
        cancelEntryReveal = () =>
        {
            LayoutUpdated -= reveal;
            if (owner is not null) owner.Closed -= closed;
        };
        LayoutUpdated += reveal;
        // Closing the window detaches both handlers, so the reveal does not outlive it.
        void closed(object? sender, EventArgs args) => cancelEntryReveal?.Invoke();
        if (owner is not null) owner.Closed += closed;
        // Requests an arrange pass so that LayoutUpdated fires and the reveal gets a chance to
        // run.
        InvalidateArrange();
    }

    public void SetAgentAvailable(bool available)
    {
        agentAvailable = available;
        SuggestTimelineButton.IsVisible = available;
        ContinuityAgentSetupButton.IsVisible = ContinuityComposerSetupButton.IsVisible = !available;
        UpdateSend();
        foreach (var button in timelineRetryButtons) button.IsVisible = available;
    }

    public void SetAnalysisStatus(string message, bool running, bool ownsDisplayedJob = true)
    {
        analysisRunning = running;
        Status.Text = message;
        // Stop is shown only while a job runs and this view owns the displayed job.
        ContinuityStopButton.IsVisible = running && ownsDisplayedJob;
        SuggestTimelineButton.IsEnabled = !running;
        UpdateSend();
        foreach (var button in timelineRetryButtons) button.IsEnabled = !running;
    }

    public void SetAgentConnection(string connection) => ContinuityAgentConnection.Text = connection;
    public void SetAgentReply(string reply) => ContinuityAgentReply.Text = reply;
    private void UpdateSend() => ContinuitySendButton.IsEnabled = agentAvailable &&
        !analysisRunning && !string.IsNullOrWhiteSpace(ContinuityQuestion.Text);

    public async Task<bool> CanLeaveAsync()
    {
        // A running action blocks leaving outright. Otherwise a clean view leaves at once and a
        // dirty one asks ConfirmDiscardAsync.
        if (busy) return false;
        return !Dirty || await ConfirmDiscardAsync();
    }

    public void UseSeriesPagePresentation(bool embedded) => ContinuityHeading.IsVisible = !embedded;
    /// <summary>
    /// Falls back to "character" when no ComboBoxItem is selected or its Tag is not a string.
    /// </summary>
    private string EntryType => (Kind.SelectedItem as ComboBoxItem)?.Tag as string ?? "character";
}
