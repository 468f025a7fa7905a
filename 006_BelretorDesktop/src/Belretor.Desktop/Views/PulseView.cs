/*
 * Shows one book's pulse analysis runs and an editor for a single pulse point. OpenAsync records
 * the library and book, clears the run, the point editor and the structure snapshot, loads the
 * structure, and then calls ReloadAsync. ReloadAsync fetches the chapters and runs, picks a run,
 * fills the pickers and renders. Counters for each open and each reload let results from
 * superseded async calls be dropped. Leaving the view and switching runs both go through
 * CanLeaveAsync, and the host drives agent and analysis state from outside while the view raises
 * analysis requests as events.
 */
using System.Collections.Immutable;
using Belretor.AgentTools;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Belretor.Desktop.Views;

public partial class PulseView : UserControl
{
    private ILocalLibrary? library;
    /// <summary>
    /// Set only when the library also implements the continuity interface; when it is null,
    /// ReloadAsync shows an empty run list.
    /// </summary>
    private ILocalContinuityLibrary? continuity;
    private LocalBook? book;
    private LocalPulseRun? run;
    /// <summary>
    /// Null while the editor holds a new point, and Dirty compares the editor's fields against it.
    /// </summary>
    private LocalPulsePoint? editingPoint;
    private IReadOnlyList<LocalChapterSummary> chapters = Array.Empty<LocalChapterSummary>();
    private IReadOnlyList<LocalContinuitySourceChunk> originalSources = Array.Empty<LocalContinuitySourceChunk>();
    private int originalSourcePage;
    private bool reanchorPoint;
    private IReadOnlyDictionary<Guid, string> currentChapterHashes = new Dictionary<Guid, string>();
    private IReadOnlyList<LocalPulseDecision> authorDecisions = Array.Empty<LocalPulseDecision>();
    /// <summary>
    /// Each ReloadAsync bumps loadGeneration and applies its results only while it is still the
    /// latest call.
    /// </summary>
    private int loadGeneration, renderGeneration;
    /// <summary>
    /// While changing is true, the PulseRuns selection handler ignores selection changes that the
    /// code itself makes.
    /// </summary>
    private bool busy, changing, agentAvailable, analysisRunning;
    /// <summary>
    /// Incremented in an unchecked block on each accepted run switch, so it wraps around instead of
    /// throwing when it overflows.
    /// </summary>
    private int historySelectionVersion;
    private CancellationTokenSource? structureRead;
    private int structureGeneration;
    private int openGeneration;
    private bool interpretationShown;
    public int HistorySelectionVersion => historySelectionVersion;

    public PulseView()
    {
        InitializeComponent();
        InitialiseStructure();
        LiveTranslation.Observe(this, RefreshPresentation);
        PulseBookshelfButton.Click += async (_, _) => { if (await CanLeaveAsync()) BookshelfRequested?.Invoke(); };
        PulseWritingButton.Click += async (_, _) => { if (await CanLeaveAsync()) WritingRequested?.Invoke(); };
        PulseSetupButton.Click += (_, _) => AgentSetupRequested?.Invoke();
        PulseStopButton.Click += (_, _) => StopRequested?.Invoke();
        PulseAnalyseButton.Click += (_, _) => { if (book is not null && agentAvailable && !analysisRunning) PulseAnalysisRequested?.Invoke(book); };
        PulseRetryButton.Click += (_, _) => { if (book is not null && run is not null && agentAvailable && !analysisRunning) AnalysisRetryRequested?.Invoke(book, run.Id); };
        PulseRuns.SelectionChanged += async (_, _) =>
        {
            if (changing || PulseRuns.SelectedItem is not RunChoice choice) return;
            // If the user keeps unsaved point edits, the run picker is put back on the current run
            // under the changing guard, so the revert does not start another switch.
            if (!await CanLeaveAsync())
            {
                changing = true;
                PulseRuns.SelectedItem = PulseRuns.Items.OfType<RunChoice>().FirstOrDefault(c => c.Run.Id == run?.Id);
                changing = false;
                return;
            }
            unchecked { historySelectionVersion++; }
            // The editor is cleared before the run changes, so a point from the old run is never
            // shown against the new one.
            LoadPoint(null);
            run = choice.Run;
            await RenderAsync();
        };
        // The decision history is built only on the first expansion and reused after that.
        PulseDecisionDisclosure.Expanding += (_, _) => { if (PulseDecisionHistory.Children.Count == 0) RenderDecisionHistory(); };
        PulseOriginalDisclosure.Expanding += (_, _) => { if (PulseOriginalOutput.Children.Count == 0) LoadOriginalOutputPage(); };
        ReanchorPointButton.Click += (_, _) => { reanchorPoint = true; ReanchorPointButton.IsEnabled = false; LiveTranslation.SetText(PulseStatus, () => L10n.T("This point will use the chosen position in the current saved chapter.")); };
        SavePointButton.Click += async (_, _) => await SavePointAsync();
        NewPointButton.Click += async (_, _) => { if (await CanLeaveAsync()) { LoadPoint(null); FocusPointEditor(); } };
        // The label upper-cases the first character of each track id, so "abc" is shown as "Abc".
        PointTrack.ItemsSource = Tracks.Select(t => new TrackChoice(t, char.ToUpperInvariant(t[0]) + t[1..])).ToArray();
        PointTrack.SelectedIndex = 0;
        // The view starts with the analyse button hidden and setup offered until the host reports
        // an agent.
        SetAgentAvailable(false);
    }

    private void RefreshPresentation()
    {
        // The previous changing value is saved and restored in finally, so relabelling the run
        // choices does not trigger a run switch, even when an outer guard is already active.
        var guard = changing; changing = true;
        try { LiveTranslation.Choices(PointTrack); LiveTranslation.Choices(PulseRuns); }
        finally { changing = guard; }
    }

    /// <summary>
    /// A new point with an empty note, value 5 and offset 0 is clean, and raising its value to 6
    /// makes it dirty; chapter and track count only when an existing point is being edited.
    /// </summary>
    private bool Dirty => (PointNote.Text ?? "") != (editingPoint?.Note ?? "") || (PointValue.Value ?? 5) != (editingPoint?.Value ?? 5) || (PointOffset.Value ?? 0) != (editingPoint?.OffsetWords ?? 0)
        || editingPoint is not null && ((PointChapter.SelectedItem as ChapterChoice)?.Chapter.Id != editingPoint.ChapterId || (PointTrack.SelectedItem as TrackChoice)?.Id != editingPoint.Track);

    public async Task<bool> CanLeaveAsync()
    {
        // A busy view never lets the user leave, and a dialog that cannot find an owning Window
        // counts as a refusal.
        if (busy) return false;
        if (!Dirty) return true;
        if (TopLevel.GetTopLevel(this) is not Window owner || !await DeskDialogs.ConfirmAsync(owner, L10n.T("Your interpretation"), L10n.T("Discard changes"), L10n.T("Discard changes"))) return false;
        // Accepting the discard resets the editor, so Dirty is false for the caller.
        LoadPoint(null); return true;
    }

    public async Task OpenAsync(ILocalLibrary localLibrary, LocalBook localBook)
    {
        var opening = ++openGeneration;
        library = localLibrary;
        continuity = localLibrary as ILocalContinuityLibrary;
        book = localBook;
        run = null; PulseResults.IsVisible = false; LoadPoint(null);
        StructureSnapshot = null;
        interpretationShown = false; PulseInterpretationDisclosure.IsExpanded = false; PulseBookTitle.Text = localBook.Title;
        await LoadStructureAsync();
        // The open is abandoned if another OpenAsync started, or the library or book changed,
        // while the structure was loading.
        if (opening != openGeneration || localLibrary != library || book?.Id != localBook.Id) return;
        await ReloadAsync();
    }

    public void SetAgentAvailable(bool available)
    {
        agentAvailable = available;
        PulseAgentRequired.IsVisible = PulseSetupButton.IsVisible = !available;
        PulseAnalyseButton.IsVisible = available;
        UpdateRetry();
    }

    public void SetAgentConnection(string connection) => PulseAgentConnection.Text = connection;

    public void SetAnalysisStatus(string message, bool running, bool ownsDisplayedJob = true)
    {
        analysisRunning = running;
        PulseStatus.Text = message;
        // Stop is offered only when this view owns the running job being shown.
        PulseStopButton.IsVisible = running && ownsDisplayedJob;
        PulseAnalyseButton.IsEnabled = !running;
        UpdateRetry();
    }

    private void UpdateRetry()
    {
        // Retry appears only for runs whose state is failed, cancelled or interrupted, and only
        // while an agent is available.
        PulseRetryButton.IsVisible = agentAvailable && run?.State is "failed" or "cancelled" or "interrupted";
        PulseRetryButton.IsEnabled = !analysisRunning;
    }

    public Belretor.Core.Library.LocalBook? Book => book;
    public Guid? SelectedRunId => run?.Id;
    public string AnalysisStatus => PulseStatus.Text ?? "";
    public event Action? BookshelfRequested, WritingRequested, AgentSetupRequested, StopRequested;
    public event Action<LocalBook>? PulseAnalysisRequested;
    public event Action<LocalBook, Guid>? AnalysisRetryRequested;
    public event Action<Guid, Guid?>? SourceRequested;
    public event Action<Guid, Guid, int>? SourcePositionRequested;
    public Func<Guid, LocalAnalysisEvidence, Task<bool>>? OpenExactSource { get; set; }

    public async Task ReloadAsync()
    {
        // Reloading is skipped while the point editor is dirty, so unsaved edits are never
        // overwritten.
        if (library is null || book is null || Dirty) return;
        var generation = ++loadGeneration;
        var owner = library;
        var requestedBook = book;
        var chapterSummaries = await owner.ListChaptersAsync(requestedBook.Id);
        var loadedChapters = chapterSummaries.OrderBy(c => c.SortOrder).ToArray();
        // After each await, the results are dropped if a newer reload started, the library or book
        // changed, or the editor became dirty.
        if (generation != loadGeneration || owner != library || book?.Id != requestedBook.Id || Dirty) return;
        var runs = continuity is null ? Array.Empty<LocalPulseRun>() : (await continuity.ListPulseRunsAsync(requestedBook.Id)).OrderByDescending(r => r.CreatedAt).ToArray();
        if (generation != loadGeneration || owner != library || book?.Id != requestedBook.Id || Dirty) return;
        chapters = loadedChapters;
        var keep = run?.Id;
        // The selected run is kept if it still exists, otherwise the newest run is used (runs are
        // sorted by CreatedAt descending), and it is null when there are none.
        run = runs.FirstOrDefault(r => r.Id == keep) ?? runs.FirstOrDefault();
        changing = true;
        PulseRuns.ItemsSource = runs.Select(r => new RunChoice(r)).ToArray();
        PulseRuns.SelectedItem = PulseRuns.Items.OfType<RunChoice>().FirstOrDefault(c => c.Run.Id == run?.Id);
        changing = false;
        PointChapter.ItemsSource = chapters.Select(c => new ChapterChoice(c)).ToArray();
        // The first chapter is preselected, or nothing (-1) when the book has no chapters.
        PointChapter.SelectedIndex = chapters.Count > 0 ? 0 : -1;
        await RenderAsync();
    }

}
