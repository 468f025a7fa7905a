/*
 * Switches the main window between its surfaces (desk, settings, introduction, bookshelf, series
 * workspace) by toggling visibility flags. It remembers which surface opened settings so that
 * returning can restore it, and it holds back argument-driven startup until the desk stops being
 * busy. It also wires the book review panel and the selection chat to one book-analysis run at a
 * time. The run is owned by a CancellationTokenSource whose identity guards every release, so a
 * finishing run cannot clear the state of a newer one. Opening an evidence source flushes edits
 * and re-checks ownership around each await before selecting the quoted text in the editor.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using MiniAudioEx;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using Belretor.Contract;
using Belretor.Domain;
using Belretor.Desktop.Localization;
using Belretor.Desktop.Spelling;
using Belretor.Desktop.Updates;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Continuity;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Library;
using Belretor.Desktop.Storage;
using Belretor.Desktop.Views;
using Belretor.Core.Library;
namespace Belretor.Desktop;

public partial class MainWindow
{
    private void ShowSettings(bool rememberSurface)
    {
        // Leaves every surface unchanged when windows cannot open, the desk is busy, or the
        // introduction is showing.
        if (!CanOpenApplicationWindows || desk.Busy || Introduction.IsVisible) return;
        Settings.ConfigureReporting(reporting);
        // Incremented on each switch here and in ShowDesk, so the counter changes whenever the
        // visible surface changes.
        reportNavigation++;
        // The origin is recorded only on the first opening. A second call while settings is
        // already visible would find series, bookshelf and book tools hidden and would overwrite
        // the origin with all false. Continuity takes precedence over Pulse when both are visible.
        if (rememberSurface && !Settings.IsVisible) {
            settingsFromSeries = SeriesWorkspace.IsVisible;
            settingsFromBookshelf = Bookshelf.IsVisible;
            settingsFromBookTools = BookTools.IsVisible;
            settingsContinuitySurface = Continuity.IsVisible ? "continuity" : Pulse.IsVisible ? "pulse" : null;
        }
        BookTools.IsVisible = SeriesWorkspace.IsVisible = Bookshelf.IsVisible = BookshelfButton.IsVisible = false;
        ReturnToDeskButton.Content = SettingsReturnLabel;
        DeskGrid.IsVisible = DeskFooter.IsVisible = DeskActions.IsVisible = false;
        ClearReferenceHover();
        Settings.IsVisible = ReturnToDeskButton.IsVisible = Brand.IsVisible = true;
        SettingsButton.IsVisible = false;
        UpdateHeaderIdentity();
        UpdateControls();
        RefreshLocalDisk();
        // FindControl may return null, and the null-conditional then skips the focus call.
        Settings.FindControl<ListBox>("SectionPicker")?.Focus();
    }

    /// <summary>
    /// Captures the library path on the UI thread, measures the disk on a pool thread, and posts
    /// the report back, because Settings is a UI control. The library path may be null when no
    /// library is open.
    /// </summary>
    private void RefreshLocalDisk()
    {
        var library = desk.Library?.DirectoryPath;
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belretor");
        Task.Run(() =>
        {
            var report = LocalDiskUsage.Measure(library, appData);
            Dispatcher.UIThread.Post(() => Settings.SetLocalDisk(report));
        });
    }

    /// <summary>
    /// Settings is checked first, because its origin flags decide where to go. The series workspace
    /// is left only when its book tools agree to be left.
    /// </summary>
    private async void ReturnToDesk_Click(object? sender, RoutedEventArgs e)
    {
        if (Settings.IsVisible) ReturnFromSettings();
        else if (SeriesWorkspace.IsVisible) { if (await CanLeaveBookToolsAsync()) ShowDesk(); }
        else if (BookTools.IsVisible) await OpenBookAreaAsync("write");
        else ShowDesk();
    }

    private void ReturnFromSettings()
    {
        // Returns to the series only if the workspace still belongs to the library that is open
        // now. For example, if the library was switched while settings was open, ReferenceEquals
        // fails and control falls through to the bookshelf, or to the desk when no library is
        // open.
        if (settingsFromSeries && ReferenceEquals(seriesWorkspaceLibrary, desk.Library) && SeriesWorkspace.SeriesId is not null) ShowSeriesWorkspace();
        else if (settingsFromBookshelf && desk.HasLibrary) ShowBookshelf();
        else ShowDesk();
    }

    /// <summary>
    /// Hides the series chat before mounting the writing chat, then hides every other surface and
    /// shows the desk grid, footer and actions.
    /// </summary>
    private void ShowDesk()
    {
        reportNavigation++;
        seriesNavigation++;
        SeriesWorkspace.IsVisible = false;
        SeriesWorkspace.HideChat();
        BookTools.IsVisible = false;
        MountWritingChat();
        Continuity.IsVisible = Pulse.IsVisible = false;
        Introduction.IsVisible = ReturnToDeskButton.IsVisible = Bookshelf.IsVisible = Settings.IsVisible = false;
        DeskGrid.IsVisible = DeskFooter.IsVisible = DeskActions.IsVisible = true;
        BookshelfButton.Classes.Set("active", false);
        ApplyPanes();
        UpdateControls();
    }

    private void ShowIntroduction(bool fromSettings)
    {
        // Book tools are hidden even when the busy check below returns early.
        BookTools.IsVisible = false;
        if (desk.Busy) return;
        introductionFromSettings = fromSettings;
        Introduction.SetReporting(reporting.Enabled);
        SeriesWorkspace.IsVisible = false;
        Continuity.IsVisible = Pulse.IsVisible = false;
        Bookshelf.IsVisible = BookshelfButton.IsVisible = false;
        Introduction.Restart();
        Introduction.SetAppearance(appearance.Current);
        DeskGrid.IsVisible = DeskFooter.IsVisible = DeskActions.IsVisible = Settings.IsVisible =
            SettingsButton.IsVisible = ReturnToDeskButton.IsVisible = false;
        Introduction.IsVisible = Brand.IsVisible = true;
        RefreshUpdateBanner();
        UpdateHeaderIdentity();
        UpdateControls();
        Introduction.FindControl<Button>("ContinueButton")?.Focus();
    }

    /// <summary>
    /// Only IO and permission failures while saving the preference become a desk notice; any other
    /// exception propagates and skips the navigation below.
    /// </summary>
    private void CompleteIntroduction(bool returnToSettings)
    {
        try { introductionPreferences.Complete(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { desk.SetNotice(L10n.M("Your writing is available, but the introduction preference could not be saved: {0}", L10n.Error(error))); }
        ShowDesk();
        // Passing false keeps the origin flags from the earlier settings visit. Recording now
        // would capture the desk state that ShowDesk just set.
        if (returnToSettings) ShowSettings(false);
        StartWhenFree();
    }

    private void StartWhenFree()
    {
        // Startup from arguments runs at most once and never during closing. The task is started
        // without being awaited.
        if (argumentsStarted || closing) return;
        if (!desk.Busy) { StartFromArgumentsAsync(); return; }
        // Removing the handler before adding it prevents a duplicate subscription when this method
        // is called again while the desk is busy.
        desk.PropertyChanged -= ContinueStartupWhenFree;
        desk.PropertyChanged += ContinueStartupWhenFree;
    }

    private void ContinueStartupWhenFree(object? sender, PropertyChangedEventArgs e)
    {
        // Any property change triggers this check. The handler removes itself once startup is no
        // longer needed or the desk has become free.
        if (closing || argumentsStarted) { desk.PropertyChanged -= ContinueStartupWhenFree; return; }
        if (desk.Busy) return;
        desk.PropertyChanged -= ContinueStartupWhenFree;
        // Open after the state change has finished unwinding.
        Dispatcher.UIThread.Post(() => { if (!closing && !argumentsStarted) _ = StartFromArgumentsAsync(); },
            DispatcherPriority.Background);
    }

    private async Task LibraryOpenedAsync()
    {
        // Completes the introduction when it is still showing or was never completed, so opening a
        // library also finishes onboarding.
        if (Introduction.IsVisible || !introductionPreferences.Completed)
            CompleteIntroduction(false);
        await RefreshBookshelfAsync();
        ShowBookshelf();
        RefreshCloudConnection(null);
    }

    private void UpdateHeaderIdentity()
    {
        LibraryIdentity.IsVisible = LibraryDivider.IsVisible = false;
        // The brand and the other header actions show whenever the desk grid is hidden.
        Brand.IsVisible = OtherHeaderActions.IsVisible = !DeskGrid.IsVisible;
        if (Bookshelf.IsVisible) BookshelfButton.IsVisible = SettingsButton.IsVisible = false;
        if (SeriesWorkspace.IsVisible)
        {
            BookshelfButton.IsVisible = true;
            SettingsButton.IsVisible = false;
        }
        ChaptersButton.Content = L10n.T("Index");
        // The unread count is appended only when it is above zero, formatted in the current
        // culture; for example, 3 gives "Chat · 3" and 0 gives "Chat".
        ToolsButton.Content = L10n.T("Chat") + (CurrentUnreadResults is > 0 and var n ? " · " + n.ToString(L10n.Current.Culture) : "");
        BookMenuTitle.Text = desk.Book?.Title ?? L10n.T("Your writing space");
        AutomationProperties.SetName(BookToolsButton, L10n.T("Book menu"));
    }

    public IBookAnalysisAdapter? BookAnalysisAdapter { get; set; }

    private void InitialiseBookAnalysis()
    {
        // Stop and pause act only when this window owns the displayed job. Pause first asks the
        // service to pause on cancellation, and only then cancels.
        bookReview.AnalyseRequested = async (book, kind, retry) => await StartBookAnalysisAsync(book, kind, retry);
        bookReview.StopRequested += job => { if (OwnsBookAnalysis(job)) bookAnalysisOperation?.Cancel(); };
        bookReview.PauseRequested += job =>
        {
            if (!OwnsBookAnalysis(job)) return;
            bookAnalysisService?.PauseOnCancellation();
            bookAnalysisOperation?.Cancel();
        };
        bookReview.SetupRequested += async () =>
        {
            if (await CloseReportAsync()) OpenContinuityAgentSettings();
        };
        bookReview.ReferenceRequested += async (id, kind) =>
        {
            if (bookReviewBook is not { } book || !await CloseReportAsync()) return;
            await RouteBookIndexAsync(book.SeriesId, kind == "character" ? BookIndexArea.Characters : BookIndexArea.Lore, id);
        };
        bookReview.DiscussRequested += async finding => await DiscussReviewFindingAsync(finding);
        bookReview.ApplyEdit = ApplyReviewEditAsync;
        // An edit may be applied when the desk is idle with no conflict and one of three things
        // holds: the finding has no edit, the edit targets a chapter other than the open one, or
        // the editor text equals the saved body and the saved hash equals the edit's source hash.
        // A chapter with unsaved typing therefore refuses the edit.
        bookReview.CanApplyEdit = finding => !desk.Busy && !desk.HasConflict && (finding.Edit is not { } edit
            || desk.Session?.Current?.Id != edit.Source.ChapterId
            || (Editor.Text == desk.Session.Current.BodyMarkdown && desk.Session.Current.ContentHash == edit.Source.SourceHash));
        SelectionChat.ReportRequested += async link => await OpenRequestedReportAsync(link);
        bookReview.OpenSource = async evidence =>
        {
            return bookReviewBook is { } book && await OpenExactAnalysisSourceAsync(book, evidence);
        };
        bookReview.CurrentChapterRequested += async chapter =>
        {
            if (bookReviewBook is not { } book || !await CloseReportAsync()) return;
            await OpenContinuitySourceAsync(book.Id, chapter);
        };
        SelectionChat.StopBookAnalysisRequested = async turn =>
        { if (bookAnalysisOriginTurn == turn) await SettleBookAnalysisAsync(); };
        // A chat request must carry a Book scope. Single throws unless exactly one book matches
        // the id. A null start means another run holds the slot, and the message names that job's
        // book when one is known.
        SelectionChat.BookAnalysisRequested = async (request, harness, path, kind) =>
        {
            if (desk.Library is not { } library || request.Scope?.BookId is not { } bookId)
                throw new InvalidDataException("Choose Book scope for analysis.");
            var book = (await library.ListBooksAsync()).Single(b => b.Id == bookId);
            if (await StartBookAnalysisAsync(book, kind, null, request, harness, path) is not { } run)
            {
                var job = bookAnalysisJob;
                throw new AgentRunException(job is null
                    ? L10n.T("Another book analysis is running. Use Review to Pause or Stop it.")
                    : L10n.F("Analysis is running for {0}. Open its Review to Pause or Stop it.", job.BookTitle),
                    false);
            }
            return run;
        };
        // Any desk property change re-checks the library, and a running analysis is cancelled once
        // its library is no longer the open one.
        desk.PropertyChanged += (_, _) =>
        {
            // A generation cannot feed another Library.
            if (bookAnalysisLibrary is not null && !ReferenceEquals(bookAnalysisLibrary, desk.Library))
                bookAnalysisOperation?.Cancel();
        };
        // On closing, the service is told to interrupt before the token is cancelled.
        Closing += (_, _) => { bookAnalysisService?.InterruptOnCancellation(); bookAnalysisOperation?.Cancel(); };
    }

    private Task OpenBookReviewAsync(LocalBook book) =>
        OpenReportAsync(new LocalAgentReportLink("review", book.Id, null));

    /// <summary>
    /// Returns null when a run already holds the slot, no library is open, or the library cannot
    /// store analyses. The token source is disposed in the outer finally, after the inner finally
    /// has released the fields.
    /// </summary>
    private async Task<LocalBookAnalysisRun?> StartBookAnalysisAsync(
        LocalBook book, string kind, Guid? retry,
        AgentWritingRequest? captured = null, AgentHarness? harness = null, string? path = null)
    {
        if (bookAnalysisOperation is not null || desk.Library is not { } library ||
            library is not ILocalBookAnalysisLibrary analysis) return null;
        var cancel = new CancellationTokenSource();
        try
        {
            var job = new BookReviewJob(Guid.NewGuid(), library.Info.Id, book.Id, book.Title, retry);
            // These fields are set before the first await, so a second start issued meanwhile sees
            // the slot taken and returns null.
            bookAnalysisOperation = cancel;
            bookAnalysisLibrary = library;
            bookAnalysisJob = job;
            bookAnalysisOriginTurn = captured is null ? null : Guid.Parse(captured.RequestId);
            try
            {
                // The harness comes from the argument, then the preferred id, then "codex"; First
                // throws if none of them exists.
                var selectedHarness = harness ?? AgentHarness.All.FirstOrDefault(h => h.Id == agentPreferences.Preferred)
                    ?? AgentHarness.All.First(h => h.Id == "codex");
                var model = captured is null ? agentPreferences.ModelFor(selectedHarness.Id) : captured.ModelId;
                var writingPreferences = captured?.WritingPreferences ?? agentPreferences.WritingPreferences;
                var progress = new Progress<BookAnalysisProgress>(snapshot =>
                    ReportBookAnalysisProgress(library, cancel, job, snapshot));
                var seriesGuidance = captured?.SeriesGuidance
                    ?? await SeriesGuidanceSnapshot.ReadAsync(library, book.SeriesId, cancel.Token);
                var configuredPath = path ?? agentPreferences.PathFor(selectedHarness.Id);
                var configuredAdapter = BookAnalysisAdapter;
                bookReview.BeginJob(library, job, L10n.T("Book analysis is running. Completed checkpoints are saved."));
                // Edits are saved before analysis. If the save fails or the library changed during
                // the awaits, null is returned and the finally block still releases the run.
                if (!await desk.FlushAsync() || !ReferenceEquals(library, desk.Library)) return null;
                var adapter = configuredAdapter ?? new BookAnalysisAgentAdapter(selectedHarness, configuredPath ?? "");
                var hasText = false;
                // Stops scanning at the first chapter whose body has non-whitespace text.
                foreach (var chapter in await library.ListChaptersAsync(book.Id))
                    if (!string.IsNullOrWhiteSpace((await library.ReadChapterAsync(chapter.Id)).BodyMarkdown))
                    { hasText = true; break; }
                // A Book with no text yet must not require a provider merely
                // to establish its opening state.
                if (configuredAdapter is null && hasText)
                {
                    var availability = new ContinuityAgentRunService();
                    if (!availability.Available(selectedHarness))
                        throw new AgentRunException(availability.UnavailableReason(selectedHarness), false);
                    // An explicit path is taken as installed with an unknown account, so only
                    // detected installations can fail the sign-in check.
                    var installation = path is null
                        ? await new AgentSetupService().DetectAsync(selectedHarness, configuredPath, cancel.Token)
                        : new AgentInstallation(path, "Installed", "Ready", AgentAccountState.Unknown);
                    if (!installation.Found)
                        throw new AgentRunException(L10n.T("Choose an installed agent in Settings → AI agents."), false);
                    if (installation.Account == AgentAccountState.SignedOut)
                        throw new AgentRunException(L10n.T("Sign in to the agent in Settings to continue."), false);
                    adapter = new BookAnalysisAgentAdapter(selectedHarness, installation.Path);
                }
                // Retrieval search is set up only for knowledge libraries, and it is initialised
                // before the service is built.
                var retrieval = library is ILocalKnowledgeLibrary ? SearchRuntime(library) : null;
                if (retrieval is not null) await retrieval.InitialiseAsync(cancel.Token);
                Guid? originTurn = captured is null ? null : Guid.Parse(captured.RequestId);
                bookAnalysisService = new BookAnalysisService(library, analysis, retrieval?.Search){ RunCreated = run => RegisterReviewResultAsync(originTurn, run) };
                // Without a captured question, the prompt is chosen by kind, and the model falls
                // back to "Provider default".
                bookAnalysisTask = bookAnalysisService.RunAsync(book.Id, kind, adapter, progress, retry,
                    cancel.Token, captured?.Question ?? L10n.T(kind == "review" ? "Review this book" : kind == "characters" ? "Extract characters" : "Build the lore"),
                    model ?? "Provider default", writingPreferences, captured?.SourceHashes, bookAnalysisOriginTurn, seriesGuidance);
                var run = await bookAnalysisTask;
                // Only manual review runs are saved as a report; chat-started runs register
                // through RunCreated instead.
                if (captured is null && kind == "review")
                    await SaveManualReportResultAsync(library, book, new LocalAgentReportLink("review", book.Id, run.Id));
                ReleaseBookAnalysis(cancel);
                // The review panel is completed only if the same library is still open.
                if (ReferenceEquals(library, desk.Library)) await bookReview.CompleteJobAsync(job, run,
                    run.Error.Length > 0 ? L10n.T(run.Error) : L10n.T(run.State));
                return run;
            }
            catch (Exception error)
            {
                // Chat-started runs rethrow so the chat turn shows the error, while manual runs
                // report it in the panel and return null.
                bookReview.EndJob(job, L10n.Error(error).ToString());
                if (captured is not null) throw;
                return null;
            }
            finally
            {
                // Runs on every exit path. Release is a no-op if this token no longer owns the
                // slot.
                ReleaseBookAnalysis(cancel);
                bookReview.EndJob(job, "");
            }
        }
        finally { cancel.Dispose(); }
    }

    private bool OwnsBookAnalysis(BookReviewJob job)
    {
        var operation = bookAnalysisOperation;
        // Ownership needs a live, uncancelled operation for this exact job, in the open library,
        // with the job still displayed in the review panel.
        return operation is not null && !operation.IsCancellationRequested &&
            bookAnalysisJob == job && ReferenceEquals(bookAnalysisLibrary, desk.Library) &&
            bookReview.OwnsDisplayedJob(job);
    }

    private void ReleaseBookAnalysis(CancellationTokenSource owner)
    {
        // The identity check stops a finished run from clearing fields that a newer run has
        // already set.
        if (!ReferenceEquals(bookAnalysisOperation, owner)) return;
        bookAnalysisOperation = null;
        bookAnalysisService = null;
        bookAnalysisLibrary = null;
        bookAnalysisJob = null;
        bookAnalysisOriginTurn = null;
        bookAnalysisTask = null;
    }

    private async Task SettleBookAnalysisAsync()
    {
        // Cancels the run and then waits for its task, so the caller resumes only after the run
        // has ended; a faulted task rethrows here.
        bookAnalysisOperation?.Cancel();
        if (bookAnalysisTask is { } task) await task;
    }

    private async Task<bool> OpenExactAnalysisSourceAsync(LocalBook book, LocalAnalysisEvidence evidence)
    {
        if (desk.Library is not { } library) return false;
        var modal = reportWindow;
        var run = bookReview.SelectedRunId;
        // Captures the window, run and library now; Owns re-checks that the same book, run, report
        // window, library and review report are all still current.
        bool Owns() => bookReviewBook?.Id == book.Id && bookReview.SelectedRunId == run &&
            ReferenceEquals(reportWindow, modal) && ReferenceEquals(desk.Library, library) && reportIdentity is { Kind: "review" };
        // Ownership is checked before opening, passed in for checks during opening, and checked
        // again after it.
        if (!Owns() || !await OpenExactContinuitySourceAsync(book, evidence, Owns) || !Owns()) return false;
        await modal!.RequestCloseAsync();
        FocusManuscript();
        return true;
    }

    private async Task<bool> OpenExactContinuitySourceAsync(
        LocalBook book, LocalAnalysisEvidence evidence, Func<bool> owns)
    {
        if (desk.Library is not { } library || desk.Busy || desk.HasConflict) return false;
        // The edits are flushed both before and after the proposal source is prepared. The book
        // index and any open report must each agree to be left.
        if (!await desk.FlushAsync() || !await PrepareProposalSourceAsync() || !await desk.FlushAsync() ||
            !await bookIndex.CanLeaveAsync() || reportWindow is { } busyReport && !await busyReport.CanLeaveAsync() ||
            !owns()) return false;
        await OpenContinuitySourceAsync(book.Id, evidence.ChapterId, null, true, owns);
        // The text is selected only when the open chapter is the evidence chapter and the quote
        // still matches exactly at its offset.
        if (!await desk.FlushAsync() || desk.Session?.Current?.Id != evidence.ChapterId ||
            !LocalBookAnalysisRules.Exact(Editor.Text, evidence)) return false;
        // For example, offset 120 with the quote "rain" selects characters 120 to 124.
        Editor.Select(evidence.Offset, evidence.Quote.Length);
        RevealDocument(evidence.Offset);
        FocusManuscript();
        return true;
    }
}
