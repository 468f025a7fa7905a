/*
 * Shows one book's stored analysis runs and lets the user browse their findings and act on them.
 * OpenAsync and ReloadAsync pick which run to show and remember that choice per library and book.
 * RenderAsync then rebuilds the whole visual tree from data fetched for that run. The Begin,
 * Update, Complete and End job methods track one background Review job and decide whether its
 * status and controls belong to the book on screen. Every async path captures generation counters
 * and the current library, book and run, and drops its result if any of them has changed while it
 * was awaiting.
 */
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

/// <summary>
/// A clean, chronological Review surface. Analysis history is a selector.
/// </summary>
public sealed class BookReviewView : UserControl
{
    private readonly StackPanel body = new() { Spacing = 12, Margin = new(20) };
    private readonly LiveStatusTextBlock status = new()
    {
        TextWrapping = TextWrapping.Wrap
    };
    private readonly TextBlock connection = new() { TextWrapping = TextWrapping.Wrap };
    private readonly ComboBox history = new() { MinWidth = 280 };
    private readonly ComboBox category = new();
    private readonly StackPanel results = new() { Spacing = 12 };
    private ILocalLibrary? library;
    private LocalBook? book;
    private LocalBookAnalysisRun? selected;
    private int generation;
    private int renderGeneration;
    private int reloadGeneration;
    private BookReviewJob? activeJob;
    private ILocalLibrary? jobLibrary;
    private string jobStatus = "";
    private string idleStatus = "";
    private long jobChoiceVersion;
    private long nextChoiceVersion;
    private bool changingHistory;
    /// <summary>
    /// Remembered run per (library, book). A null RunId means "fall back to the newest review run".
    /// Version is the value of nextChoiceVersion when the user last chose explicitly.
    /// </summary>
    private readonly Dictionary<(Guid LibraryId, Guid BookId), HistoryChoice> historyChoices = [];
    /// <summary>
    /// Page size for finding cards. It starts at 24, grows by 24 per "Load more concerns" click,
    /// and goes back to 24 when the category filter or the shown run changes.
    /// </summary>
    private int findingsShown = 24;
    /// <summary>
    /// Run whose paging state findingsShown belongs to. When a render shows a different run, the
    /// paging is reset.
    /// </summary>
    private Guid? pagedRun;
    private sealed record HistoryChoice(Guid? RunId, long Version);

    public void SetConnection(string text) => connection.Text = text;

    /// <summary>
    /// ComboBox item for the category filter. Kind is the raw category compared with
    /// LocalReviewFinding.Category ("all" disables filtering), and ToString supplies the translated
    /// text the box displays.
    /// </summary>
    private sealed record FilterChoice(string Kind, string Label)
    {
        public override string ToString() => L10n.T(Label);
    }

    /// <summary>
    /// True only while a job exists and OwnsDisplayedJob holds for it. A job running for another
    /// book therefore shows no Pause or Stop buttons here.
    /// </summary>
    private bool running => activeJob is { } job && OwnsDisplayedJob(job);
    public Guid? SelectedRunId => selected?.Id;
    /// <summary>
    /// Host callback. It receives the book, the analysis kind and an optional run id: null starts a
    /// new review, and a run id resumes that unfinished run.
    /// </summary>
    public Func<LocalBook, string, Guid?, Task>? AnalyseRequested { get; set; }
    public Func<LocalAnalysisEvidence, Task<bool>>? OpenSource { get; set; }
    public Func<LocalReviewFinding, Task<bool>>? ApplyEdit { get; set; }
    public Func<LocalReviewFinding, bool>? CanApplyEdit { get; set; }

    /// <summary>
    /// Resolves runId among the book's stored runs and throws InvalidDataException if it is absent.
    /// If the view switched book or library during the lookup, it returns without changing
    /// anything. Otherwise the run is recorded as a fresh explicit choice and the view is reloaded.
    /// </summary>
    public async Task SelectRunAsync(Guid runId)
    {
        if (library is not ILocalBookAnalysisLibrary data || book is null) return;
        var version = generation;
        var selectedBook = book;
        var owner = library;
        var run = (await data.ListBookAnalysisRunsAsync(book.Id)).SingleOrDefault(r => r.Id == runId)
            ?? throw new InvalidDataException("This retained report is unavailable.");
        if (version != generation || owner != library || book?.Id != selectedBook.Id) return;
        // Taking a new version marks this as a user choice made after any running job began, so
        // CompleteJobAsync will not replace it with the job's finished run.
        historyChoices[(library.Info.Id, book.Id)] = new HistoryChoice(run.Id, ++nextChoiceVersion);
        selected = run;
        await ReloadAsync();
    }

    public event Action<Guid, string>? ReferenceRequested;
    public event Action<Guid>? CurrentChapterRequested;
    public event Action<BookReviewJob>? StopRequested;
    public event Action<BookReviewJob>? PauseRequested;
    public event Action<LocalReviewFinding>? DiscussRequested;
    public event Action? SetupRequested;
    public string Status => status.Text ?? "";
    public BookReviewView()
    {
        LiveTranslation.Observe(this, RefreshPresentation);
        var scroll = new ScrollViewer { Content = body, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        Content = scroll;
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        LiveTranslation.Name(history, () => L10n.T("Analysis history"));
        LiveTranslation.Name(category, () => L10n.T("Finding category"));
        category.ItemsSource = new[] {
            new FilterChoice("all", "All"),
            new FilterChoice("continuity", "continuity"),
            new FilterChoice("prose", "prose"),
            new FilterChoice("pacing", "pacing")
        };
        category.SelectedIndex = 0;
        // User-driven history selection switches the shown run and remembers it as a new choice.
        // changingHistory suppresses this handler while ReloadAsync or a translation refresh
        // repopulates the items.
        history.SelectionChanged += async (_, _) =>
        {
            if (changingHistory) return;
            if (history.SelectedItem is RunChoice choice && library is not null && book is not null)
            {
                selected = choice.Run;
                historyChoices[(library.Info.Id, book.Id)] =
                    new HistoryChoice(selected.Id, ++nextChoiceVersion);
                await RenderAsync();
            }
        };
        // Changing the category filter goes back to the first page of findings before
        // re-rendering.
        category.SelectionChanged += async (_, _) =>
        {
            if (!changingHistory) { findingsShown = 24; await RenderAsync(); }
        };
    }
    /// <summary>
    /// Re-translates combo box items and status text after a language change. The flag stops the
    /// resulting selection events from being treated as user choices, and the previous value is
    /// restored so nested calls stay suppressed.
    /// </summary>
    private void RefreshPresentation()
    {
        var previous = changingHistory;
        changingHistory = true;
        try { LiveTranslation.Choices(history); LiveTranslation.Choices(category); RefreshStatus(); }
        finally { changingHistory = previous; }
    }
    /// <summary>
    /// Switches to another book. Bumping generation invalidates every pending load, render and
    /// button handler from the previous book. latestReview stores a null RunId under a new version,
    /// so the reload falls back to the newest "review" run rather than any earlier choice.
    /// </summary>
    public async Task OpenAsync(ILocalLibrary source, LocalBook value,
        bool latestReview = false)
    {
        generation++;
        library = source;
        book = value;
        selected = null;
        idleStatus = "";
        if (latestReview)
            historyChoices[(source.Info.Id, value.Id)] = new HistoryChoice(null, ++nextChoiceVersion);
        RefreshStatus();
        await ReloadAsync();
    }

    /// <summary>
    /// A missing entry reads as (null, 0), which means no remembered run and no user choice yet.
    /// </summary>
    private HistoryChoice Choice(Guid libraryId, Guid bookId) =>
        historyChoices.GetValueOrDefault((libraryId, bookId)) is { } choice ? choice : new(null, 0);

    /// <summary>
    /// Compares jobs by identity fields rather than by reference, so UpdateJob and the completion
    /// methods accept a new instance describing the same job.
    /// </summary>
    private static bool SameJob(BookReviewJob? current, BookReviewJob candidate) =>
        current is not null && current.Id == candidate.Id &&
        current.LibraryId == candidate.LibraryId && current.BookId == candidate.BookId;

    /// <summary>
    /// Needs the exact activeJob instance, the same library object the job began with, and matching
    /// library and book ids. Any of these differing means the view shows something other than the
    /// job's book.
    /// </summary>
    public bool OwnsDisplayedJob(BookReviewJob job) =>
        activeJob == job && library == jobLibrary &&
        library?.Info.Id == job.LibraryId && book?.Id == job.BookId;

    /// <summary>
    /// Only one job may be tracked at a time, and it must belong to the given library. Otherwise
    /// the method throws. It records the current choice version, so the finished run becomes the
    /// shown run only if the user makes no other choice meanwhile. Bumping reloadGeneration
    /// discards any in-flight ReloadAsync.
    /// </summary>
    public void BeginJob(ILocalLibrary source, BookReviewJob job, string text)
    {
        if (activeJob is not null || source.Info.Id != job.LibraryId)
            throw new InvalidOperationException("A Review job already owns this view or belongs to another library.");
        activeJob = job; jobLibrary = source; jobStatus = text;
        jobChoiceVersion = Choice(job.LibraryId, job.BookId).Version; reloadGeneration++;
        RefreshStatus(); _ = RenderAsync();
    }

    public void UpdateJob(BookReviewJob job, string text)
    {
        if (!SameJob(activeJob, job)) return;
        // When a new instance replaces the old one, buttons rendered earlier still hold the old
        // reference and fail OwnsDisplayedJob. A re-render rebinds Pause and Stop to the new
        // instance.
        var rebind = activeJob != job; activeJob = job; jobStatus = text;
        RefreshStatus(); if (rebind) _ = RenderAsync();
    }

    /// <summary>
    /// Ignored unless the job matches the tracked one and the run belongs to the job's book.
    /// Example: if the choice version is 5 at BeginJob and still 5 now, the remembered run becomes
    /// the finished run. If the user picked a run meanwhile (version 6), their pick stays. The
    /// completion text is kept only when the job's book is on screen, which is also when a full
    /// reload is done to list the new run.
    /// </summary>
    public async Task CompleteJobAsync(BookReviewJob job, LocalBookAnalysisRun run, string text)
    {
        if (!SameJob(activeJob, job) || run.BookId != job.BookId) return;
        var choice = Choice(job.LibraryId, job.BookId);
        if (choice.Version == jobChoiceVersion)
            historyChoices[(job.LibraryId, job.BookId)] = choice with { RunId = run.Id };
        var shouldRefresh = OwnsDisplayedJob(activeJob!); activeJob = null; jobLibrary = null; jobStatus = "";
        idleStatus = shouldRefresh ? text : "";
        RefreshStatus();
        if (shouldRefresh) await ReloadAsync(); else await RenderAsync();
    }

    /// <summary>
    /// Clears the tracked job without a finished run, for example after a stop or a failure. It
    /// keeps the given text only if the job's book is on screen, then re-renders so the action
    /// buttons are enabled again.
    /// </summary>
    public void EndJob(BookReviewJob job, string text = "")
    {
        if (!SameJob(activeJob, job)) return;
        var shouldRefresh = OwnsDisplayedJob(activeJob!); activeJob = null; jobLibrary = null; jobStatus = "";
        idleStatus = shouldRefresh ? text : ""; RefreshStatus(); _ = RenderAsync();
    }

    /// <summary>
    /// While a job runs for another book, the status tells the user where to go to control it
    /// instead of showing that job's progress text.
    /// </summary>
    private void RefreshStatus() => status.Text = activeJob is { } job
        ? (OwnsDisplayedJob(job) ? jobStatus : L10n.F(
            "Analysis is running for {0}. Open its Review to Pause or Stop it.", job.BookTitle))
        : idleStatus;

    /// <summary>
    /// Lists the runs, then picks the remembered run, else the currently selected one, else the
    /// first run whose Kind is "review" (null if none). The remembered entry is rewritten with the
    /// resolved id but keeps its Version, so this automatic choice does not count as a user choice
    /// against a pending job.
    /// </summary>
    public async Task ReloadAsync()
    {
        if (library is not ILocalBookAnalysisLibrary data || book is null) return;
        var version = generation;
        var reload = ++reloadGeneration;
        var runs = await data.ListBookAnalysisRunsAsync(book.Id);
        // A newer OpenAsync, ReloadAsync or BeginJob has started since this call, so its run list
        // is stale.
        if (version != generation || reload != reloadGeneration) return;
        var remembered = Choice(library.Info.Id, book.Id).RunId ?? selected?.Id;
        selected = runs.FirstOrDefault(r => r.Id == remembered) ??
                   runs.FirstOrDefault(r => r.Kind == "review");
        var exactChoice = Choice(library.Info.Id, book.Id);
        historyChoices[(library.Info.Id, book.Id)] = exactChoice with { RunId = selected?.Id };
        changingHistory = true;
        try
        {
            history.ItemsSource = runs.Select(r => new RunChoice(r)).ToArray();
            history.SelectedItem = history.Items.OfType<RunChoice>()
                .FirstOrDefault(x => x.Run.Id == selected?.Id);
        }
        finally { changingHistory = false; }
        await RenderAsync();
    }

    /// <summary>
    /// Wraps RenderCoreAsync so that a failure appears in the status line. The error is shown only
    /// if no newer book or render has superseded this one, so stale failures stay silent.
    /// </summary>
    private async Task RenderAsync()
    {
        var version = generation;
        var render = ++renderGeneration;
        try { await RenderCoreAsync(render); }
        catch (Exception error)
        {
            if (version == generation && render == renderGeneration)
                LiveTranslation.SetText(status, () => L10n.Error(error).ToString());
        }
    }

    /// <summary>
    /// Fetches chapters and, for a selected run, its bible entries, chunks, decisions and each
    /// chapter's current text. It then checks again that nothing changed during those awaits before
    /// rebuilding body from scratch. Every handler created here captures the same snapshot and does
    /// nothing once it is outdated.
    /// </summary>
    private async Task RenderCoreAsync(int render)
    {
        if (library is not ILocalBookAnalysisLibrary data || book is null) return;
        var version = generation;
        var localBook = book;
        var owner = library;
        var run = selected;
        var chapters = await owner.ListChaptersAsync(localBook.Id);
        IReadOnlyList<LocalBibleEntry> entries = [];
        IReadOnlyList<LocalBookAnalysisChunk> chunks = [];
        IReadOnlyList<LocalReviewDecision> decisions = [];
        var sources = new Dictionary<Guid, LocalChapter>();
        if (run is not null)
        {
            entries = await owner.ListBibleEntriesAsync(run.SeriesId);
            chunks = await data.ListBookAnalysisChunksAsync(run.Id);
            decisions = await data.ListReviewDecisionsAsync(localBook.Id);
            // Chapter bodies are read one by one here. They feed both the freshness check and the
            // per-evidence "current" test in FindingCard.
            foreach (var chapter in chapters) sources[chapter.Id] = await owner.ReadChapterAsync(chapter.Id);
        }
        if (version != generation || render != renderGeneration || run != selected || owner != library) return;
        if (pagedRun != run?.Id) { pagedRun = run?.Id; findingsShown = 24; }
        // These controls are reused across renders. Each is removed from its old parent first,
        // because an Avalonia control can have only one parent and re-adding it elsewhere would
        // fail.
        foreach (var child in new Control[] { history, category, connection, status, results })
            if (child.Parent is Panel p) p.Children.Remove(child);
        body.Children.Clear();
        results.Children.Clear();
        body.Children.Add(LiveTranslation.Text(
            new TextBlock { FontSize = 24, TextWrapping = TextWrapping.Wrap },
            () => L10n.T("Book review") + " · " + localBook.Title));
        var actions = new WrapPanel();
        // Builds a quiet action button. Its click runs the action only if this render's snapshot
        // is still current, and it reports a thrown error in the status line under the same
        // condition.
        void action(string label, Func<Task> action, bool enabled = true)
        {
            var button = LiveTranslation.Content(new Button { Margin = new Thickness(0, 0, 8, 4),
                IsEnabled = enabled, Classes = { "quiet" } }, () => L10n.T(label));
            button.Click += async (_, _) =>
            {
                if (version != generation || render != renderGeneration ||
                    run != selected || owner != library) return;
                try { await action(); }
                catch (Exception error)
                {
                    if (version == generation && render == renderGeneration &&
                        run == selected && owner == library)
                        LiveTranslation.SetText(status, () => L10n.Error(error).ToString());
                }
            };
            actions.Children.Add(button);
        }
        // Extra guard at click time: a job may have started after the button was rendered enabled.
        async Task RequestAnalysis(string kind, Guid? replace)
        {
            if (activeJob is not null || AnalyseRequested is null) return;
            await AnalyseRequested(localBook, kind, replace);
        }
        // Pause and Stop capture this exact instance, and each click re-checks ownership, so a
        // finished or rebound job is not signalled.
        BookReviewJob? commandOwner;
        action(run is null ? "Review this book" : "New review", async () =>
            await RequestAnalysis("review", null), activeJob is null && AnalyseRequested is not null);
        if (running)
        {
            commandOwner = activeJob;
            if (commandOwner is not null)
            {
                action("Pause", () => { if (OwnsDisplayedJob(commandOwner)) PauseRequested?.Invoke(commandOwner); return Task.CompletedTask; });
                action("Stop", () => { if (OwnsDisplayedJob(commandOwner)) StopRequested?.Invoke(commandOwner); return Task.CompletedTask; });
            }
        }
        // Resuming passes the run id, so the host continues that run instead of starting a fresh
        // one.
        if (run?.State is "failed" or "partial" or "paused" or "cancelled" or "interrupted")
            action("Resume unfinished analysis", async () => await RequestAnalysis("review", run.Id),
                activeJob is null);
        body.Children.Add(actions);
        body.Children.Add(status);
        var archive = new StackPanel { Spacing = 8 };
        archive.Children.Add(LiveTranslation.Text(
            new TextBlock(), () => L10n.T("Analysis history")));
        archive.Children.Add(history);
        archive.Children.Add(connection);
        if (run is not null)
        {
            archive.Children.Add(new SelectableTextBlock { Text = run.AuthorRequest, TextWrapping = TextWrapping.Wrap });
            archive.Children.Add(LiveTranslation.Text(
                new TextBlock { TextWrapping = TextWrapping.Wrap },
                () => L10n.F("{0} · Model: {1} · Source chunks: {2}/{3} · Synthesis: {4}/{5}",
                    L10n.T(run.State), run.Model == "Provider default" ? L10n.T("Provider default") : run.Model,
                    chunks.Count(c => c.Plan.Phase == "source" && c.State == "complete"),
                    chunks.Count(c => c.Plan.Phase == "source"),
                    chunks.Count(c => c.Plan.Phase == "synthesis" && c.State == "complete"),
                    chunks.Count(c => c.Plan.Phase == "synthesis"))));
            // Lists at most 20 chunks that are not complete, giving their chapter, phase and
            // state.
            foreach (var chunk in chunks.Where(c => c.State != "complete").Take(20))
                archive.Children.Add(LiveTranslation.Text(
                    new TextBlock { TextWrapping = TextWrapping.Wrap }, () =>
                    chunk.Plan.ChapterTitle + " · " + L10n.T(chunk.Plan.Phase) + " · " +
                    L10n.T(chunk.State)));
        }
        var set = new Button { HorizontalAlignment = HorizontalAlignment.Left, Classes = { "quiet" } };
        var setupButton = LiveTranslation.Content(set, () => L10n.T("Set up an agent"));
        setupButton.Click += (_, _) =>
        {
            if (version != generation || render != renderGeneration ||
                run != selected || owner != library) return;
            SetupRequested?.Invoke();
        };
        archive.Children.Add(setupButton);
        var archiveExpander = new Expander { Content = archive,
            HorizontalContentAlignment = HorizontalAlignment.Stretch };
        LiveTranslation.Header(archiveExpander, () => L10n.T("History and details"));
        // With no run selected, only a prompt is shown: a startup notice while a job runs,
        // otherwise an invitation to request a review.
        if (run is null)
        {
            results.Children.Add(LiveTranslation.Text(
                new TextBlock { TextWrapping = TextWrapping.Wrap }, () =>
                    L10n.T(running
                        ? "Book analysis is starting. Completed checkpoints will appear in history."
                        : "Ask for a review when you are ready. Your manuscript stays yours.")));
            body.Children.Add(results);
            body.Children.Add(archiveExpander);
            return;
        }
        // Groups the plan's source steps by chapter. Source steps must carry a ChapterId, because
        // Value throws on null.
        var sourceGroups = run.Plan.Where(p => p.Phase == "source").GroupBy(p => p.ChapterId!.Value).ToArray();
        var completed = chunks.Where(c => c.State == "complete").Select(c => c.Id).ToHashSet();
        // A chapter counts as covered only when all of its source chunks completed. Example: a
        // chapter split into 3 chunks with 2 complete does not count, so coverage could read 4/5.
        var covered = sourceGroups.Count(g => g.All(p => completed.Contains(p.Id)));
        // The run is fresh only if its planned (chapter, hash) pairs, in plan order, equal the
        // current chapters that have non-blank text, in listing order. Editing one chapter changes
        // its hash, and adding or removing a non-empty chapter changes the sequence length. Either
        // makes the run out of date.
        var fresh = sourceGroups.Select(g => (g.Key, g.First().SourceHash)).SequenceEqual(
            sources.Values.Where(c => !string.IsNullOrWhiteSpace(c.BodyMarkdown))
                .Select(c => (c.Id, c.ContentHash)));
        // Maps plan step id to its position. Chunk ids are looked up here, so each chunk shares
        // its plan step's id. ToDictionary throws on duplicate ids, and RenderAsync then shows the
        // error.
        var order = run.Plan.Select((p, i) => (p.Id, i)).ToDictionary(p => p.Id, p => p.i);
        // The summary shown is that of the completed synthesis chunk that comes latest in the
        // plan, skipping empty summaries.
        var summary = chunks.Where(c => c.State == "complete" && c.Plan.Phase == "synthesis" && c.Summary.Length > 0)
            .OrderByDescending(c => order[c.Id]).FirstOrDefault()?.Summary;
        if (summary is not null)
            results.Children.Add(new SelectableTextBlock { Text = summary,
                TextWrapping = TextWrapping.Wrap, FontSize = 16, LineHeight = 25 });
        results.Children.Add(LiveTranslation.Text(
            new TextBlock { TextWrapping = TextWrapping.Wrap }, () =>
                L10n.F("Chapter coverage: {0}/{1} · {2}", covered, sourceGroups.Length, L10n.T(run.State))));
        results.Children.Add(LiveTranslation.Text(
            new TextBlock { TextWrapping = TextWrapping.Wrap }, () => L10n.T(run.State == "empty"
                ? "This book has no saved manuscript text. No agent call was made."
                : fresh ? "Matches the saved manuscript."
                : "Out of date — the manuscript has changed since this analysis.")));
        if (run.Error.Length > 0)
            results.Children.Add(LiveTranslation.Text(
                new TextBlock { TextWrapping = TextWrapping.Wrap }, () => L10n.T(run.Error)));
        // Only completed chunks contribute findings. A finding reported by several chunks appears
        // once, keyed by Id.
        var findings = chunks.Where(c => c.State == "complete").SelectMany(c => c.Findings)
            .DistinctBy(f => f.Id).ToArray();
        results.Children.Add(LiveTranslation.Text(
            new TextBlock { TextWrapping = TextWrapping.Wrap },
            () => string.Join(" · ", new[] { "continuity", "prose", "pacing" }.Select(kind =>
                L10n.T(kind) + " " + findings.Count(f => f.Category == kind).ToString()))));
        results.Children.Add(category);
        // Defaults to "all" if the selection is not a FilterChoice.
        var chosen = (category.SelectedItem as FilterChoice)?.Kind ?? "all";
        var visible = findings.Where(f => chosen == "all" || f.Category == chosen).ToArray();
        foreach (var finding in visible.Take(findingsShown))
        {
            // Decisions are matched by a fingerprint computed from the book id and the finding,
            // not by run or finding id.
            var decision = decisions.FirstOrDefault(d => d.Fingerprint ==
                LocalBookAnalysisRules.FindingFingerprint(localBook.Id, finding));
            results.Children.Add(FindingCard(owner, data, localBook, run, finding, decision, sources, entries,
                () => version == generation && render == renderGeneration &&
                    run == selected && owner == library));
        }
        // A "Load more" button appears only when the filtered list exceeds the current page. It
        // disables itself on click so that repeated clicks during the re-render add only one page.
        if (visible.Length > findingsShown)
        {
            var more = LiveTranslation.Content(new Button { Classes = { "quiet" } },
                () => L10n.T("Load more concerns"));
            more.Click += async (_, _) =>
            {
                if (version != generation || render != renderGeneration ||
                    run != selected || owner != library) return;
                more.IsEnabled = false;
                findingsShown += 24;
                await RenderAsync();
            };
            results.Children.Add(more);
        }
        body.Children.Add(results);
        body.Children.Add(archiveExpander);
    }

    /// <summary>
    /// Builds one card for a finding. The first evidence quote is shown inline; further evidence,
    /// the copyable first quote, reference links and decision buttons go in a collapsible details
    /// section. The current delegate is the snapshot check from RenderCoreAsync, and each handler
    /// tests it before acting.
    /// </summary>
    private Control FindingCard(ILocalLibrary owner, ILocalBookAnalysisLibrary data, LocalBook book, LocalBookAnalysisRun run,
        LocalReviewFinding finding, LocalReviewDecision? decision,
        IReadOnlyDictionary<Guid, LocalChapter> sources, IReadOnlyList<LocalBibleEntry> entries,
        Func<bool> current)
    {
        // Evidence counts as current only if its chapter was loaded, the chapter's hash still
        // equals the evidence's SourceHash, and the quote still matches the chapter text exactly.
        bool CurrentEvidence(LocalAnalysisEvidence e) => sources.TryGetValue(e.ChapterId, out var chapter) &&
            chapter.ContentHash == e.SourceHash &&
            LocalBookAnalysisRules.Exact(chapter.BodyMarkdown, e);
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(LiveTranslation.Text(
            new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
            () => L10n.T(finding.Category) + " · " + finding.Title + " · " + L10n.T(decision?.Decision ?? "open")));
        stack.Children.Add(new SelectableTextBlock { Text = finding.Explanation, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrWhiteSpace(finding.Recommendation))
            stack.Children.Add(new SelectableTextBlock { Text = finding.Recommendation, TextWrapping = TextWrapping.Wrap });
        var actions = new WrapPanel();
        var details = new StackPanel { Spacing = 8 };
        foreach (var (evidence, i) in finding.Evidence.Select((e, i) => (e, i)))
        {
            var group = i == 0 ? stack : details;
            // The chapter title comes from the run's plan. Evidence pointing at a chapter not in
            // the plan is labelled as a historical source.
            var title = run.Plan.FirstOrDefault(p => p.ChapterId == evidence.ChapterId)?.ChapterTitle
                ?? L10n.T("Historical source");
            group.Children.Add(new TextBlock { Text = title, FontSize = 11, TextWrapping = TextWrapping.Wrap });
            if (i == 0 && finding.Edit?.Source == evidence)
                group.Children.Add(LiveTranslation.Text(
                    new TextBlock { FontSize = 11 }, () => L10n.T("Original passage")));
            group.Children.Add(new SelectableTextBlock { Text = "“" + evidence.Quote + "”",
                TextWrapping = TextWrapping.Wrap, MaxHeight = i == 0 ? 112 : 180 });
            if (i == 0)
                details.Children.Add(new TextBox { Text = evidence.Quote, IsReadOnly = true,
                    AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 220 });
            var source = new Button { Classes = { "quiet" }, IsEnabled = CurrentEvidence(evidence),
                Margin = new Thickness(0, 0, 8, 0) };
            var button = LiveTranslation.Content(source,
                () => L10n.T(CurrentEvidence(evidence) ? "Show passage" : "Historical source — current text differs"));
            button.Click += async (_, _) =>
            {
                if (!current()) return;
                try
                {
                    // A false result from OpenSource means the passage could not be located. The
                    // status then explains that the quote is kept and the draft is untouched.
                    if (OpenSource is { } open && !await open(evidence) && current())
                        LiveTranslation.SetText(status, () =>
                            L10n.T("The exact source changed or is missing. The historical quotation is retained; your current draft is unchanged."));
                }
                catch (Exception error)
                {
                    if (current())
                        LiveTranslation.SetText(status, () => L10n.Error(error).ToString());
                }
            };
            if (i == 0) actions.Children.Add(button); else details.Children.Add(button);
            // For stale evidence in a chapter that still exists, an extra button opens the chapter
            // as it is now.
            if (!CurrentEvidence(evidence) && sources.ContainsKey(evidence.ChapterId))
            {
                var source2 = new Button { Classes = { "quiet" } };
                var current2 = LiveTranslation.Content(source2, () => L10n.T("Open current chapter"));
                current2.Click += (_, _) => { if (current()) CurrentChapterRequested?.Invoke(evidence.ChapterId); };
                details.Children.Add(current2);
            }
        }
        var edit = finding.Edit;
        // An edit is offered only if its source is one of the finding's evidence items and is
        // still current, the quote is non-empty and shorter than the whole chapter body, the
        // replacement is at most 8000 characters, and a host ApplyEdit exists. If no CanApplyEdit
        // predicate is set, the last condition counts as true.
        if (edit is not null && finding.Evidence.Contains(edit.Source) && CurrentEvidence(edit.Source) &&
            edit.Source.Quote.Length > 0 &&
            sources.TryGetValue(edit.Source.ChapterId, out var target) &&
            edit.Source.Quote.Length < target.BodyMarkdown.Length &&
            edit.Replacement.Length <= 8000 &&
            ApplyEdit is not null &&
            (CanApplyEdit?.Invoke(finding) ?? true))
        {
            // If the edited passage is not the first evidence, it was not shown inline above, so
            // it is added here before the proposal.
            if (finding.Evidence[0] != edit.Source)
            {
                stack.Children.Add(LiveTranslation.Text(
                    new TextBlock { FontSize = 11 }, () => L10n.T("Original passage")));
                stack.Children.Add(new SelectableTextBlock { Text = edit.Source.Quote, TextWrapping = TextWrapping.Wrap });
            }
            stack.Children.Add(LiveTranslation.Text(
                new TextBlock { FontSize = 11 }, () => L10n.T("Proposed passage")));
            stack.Children.Add(new SelectableTextBlock { Text = edit.Replacement, TextWrapping = TextWrapping.Wrap });
            var apply = LiveTranslation.Content(new Button { Classes = { "primary" },
                Margin = new Thickness(0, 0, 8, 0) }, () => L10n.T("Apply suggestion"));
            AutomationProperties.SetAutomationId(apply, "ApplyReviewSuggestion");
            apply.Click += async (_, _) =>
            {
                // The button is disabled before awaiting so that a second click cannot apply the
                // same edit twice. Only the re-render done on failure or error creates an enabled
                // button again.
                if (!current() || !apply.IsEnabled) return;
                apply.IsEnabled = false;
                try
                {
                    if (!await ApplyEdit(finding) && current())
                    {
                        LiveTranslation.SetText(status, () =>
                            L10n.T("The exact source changed or is missing. The historical quotation is retained; your current draft is unchanged."));
                        await RenderAsync();
                    }
                }
                catch (Exception error)
                {
                    if (current())
                    {
                        LiveTranslation.SetText(status, () => L10n.Error(error).ToString());
                        await RenderAsync();
                    }
                }
            };
            actions.Children.Add(apply);
        }
        var discuss = new Button { Classes = { "quiet" } };
        var use = LiveTranslation.Content(discuss, () => L10n.T("Discuss"));
        use.Click += (_, _) => { if (current()) DiscussRequested?.Invoke(finding); };
        actions.Children.Add(discuss);
        stack.Children.Add(actions);
        foreach (var entity in finding.EntityIds)
        {
            var reference = entries.FirstOrDefault(e => e.Id == entity);
            if (reference is null) continue;
            var button = new Button { Content = reference.Title, Classes = { "quiet" } };
            button.Click += (_, _) => { if (current()) ReferenceRequested?.Invoke(reference.Id, reference.EntryType); };
            details.Children.Add(button);
        }
        var decisions = new WrapPanel();
        // Each button saves a decision state for this finding in the shown run and re-renders, so
        // the card header shows the new state.
        foreach (var (state, label) in new[] {
            ("dismissed", "Dismiss"), ("intentional", "Mark intentional"), ("open", "Reopen concern")})
        {
            var button = new Button { Margin = new Thickness(0, 0, 8, 0), Classes = { "quiet" } };
            button = LiveTranslation.Content(button, () => L10n.T(label));
            button.Click += async (_, _) =>
            {
                if (!current()) return;
                try
                {
                    await data.DecideReviewFindingAsync(run.Id, finding.Id, state);
                    if (current()) await RenderAsync();
                }
                catch (Exception error)
                {
                    if (current()) LiveTranslation.SetText(status, () => L10n.Error(error).ToString());
                }
            };
            decisions.Children.Add(button);
        }
        details.Children.Add(decisions);
        stack.Children.Add(LiveTranslation.Header(new Expander { Content = details,
            HorizontalContentAlignment = HorizontalAlignment.Stretch },
            () => L10n.T("More details")));
        return new Border { Child = stack, Padding = new Thickness(12), Classes = { "chatBubble" } };
    }

    /// <summary>
    /// History ComboBox item. It displays the creation time in local short date/time format ("g"),
    /// followed by the translated run kind and state.
    /// </summary>
    private sealed record RunChoice(LocalBookAnalysisRun Run)
    {
        public override string ToString() => Run.CreatedAt.ToLocalTime().ToString("g") +
            " · " + L10n.T(Run.Kind) + " · " + L10n.T(Run.State);
    }
}
