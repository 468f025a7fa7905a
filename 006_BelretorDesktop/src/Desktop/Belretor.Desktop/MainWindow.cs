/*
 * Runs continuity analysis through an external agent, keeps the continuity search runtime tied to
 * the open library, and opens the export, formatting and import flows from the main window. One
 * analysis runs at a time: it is tracked by `continuityOperation`, and the owner fields say which
 * timeline or pulse view started it. Those fields let progress text reach only that view. Almost
 * every step that follows an await checks again that `desk.Library` is still the same object. A
 * result or status for a library the user has left is dropped. The search runtime is created
 * lazily for one library and disposed when the library changes or the window closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Rendering;
using Belretor.Core.Library;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Localization;
using Belretor.Desktop.Continuity;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Publishing;
using Belretor.Desktop.Import;
using Belretor.Desktop.Views;

namespace Belretor.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Uses the preferred harness, or falls back to the harness whose Id is "codex"; `First` throws
    /// if neither exists. The agent must be available, detected at its configured path and not
    /// signed out, or an AgentRunException is thrown. The sign-in case passes true as the second
    /// argument and the other cases pass false.
    /// </summary>
    private async Task<(AgentHarness Harness, string Path, string Writing, string? ModelId)?> ContinuityConnectionAsync(CancellationToken ct)
    {
        var supervisor = new ContinuityAgentRunService();
        var harness = AgentHarness.All.FirstOrDefault(agent => agent.Id == agentPreferences.Preferred) ?? AgentHarness.All.First(a => a.Id == "codex");
        if (!supervisor.Available(harness)) throw new AgentRunException(supervisor.UnavailableReason(harness), false);
        var writing = agentPreferences.WritingPreferences;
        var modelId = agentPreferences.ModelFor(harness.Id);
        var detected = await new AgentSetupService().DetectAsync(harness, agentPreferences.PathFor(harness.Id), ct);
        if (!detected.Found) throw new AgentRunException(L10n.T("Choose an installed agent in Settings → AI agents."), false);
        if (detected.Account is AgentAccountState.SignedOut) throw new AgentRunException(L10n.T("Your agent needs sign-in. Open Settings → AI agents, sign in, then try again."), true);
        return (harness, detected.Path, writing, modelId);
    }

    /// <summary>
    /// An injected analysis adapter short-circuits detection and reports its own availability.
    /// </summary>
    private async Task RefreshContinuityConnectionAsync()
    {
        if (continuityAdapter is not null)
        {
            SetContinuityAgentAvailable(continuityAdapter.Available);
            return;
        }
        // Every call bumps the generation counter, and a result is applied only if no later call
        // has started. Example: call A takes generation 1 and call B takes 2. If A finishes after
        // B, 1 != 2 and A's result is discarded.
        var generation = ++continuityConnectionGeneration;
        try
        {
            var connection = await ContinuityConnectionAsync(continuityLifetime.Token);
            if (generation != continuityConnectionGeneration || connection is null) return;
            SetContinuityAgentAvailable(true);
            Continuity.SetAgentConnection(connection.Value.Harness.Name);
            Pulse.SetAgentConnection(connection.Value.Harness.Name);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            if (generation != continuityConnectionGeneration) return;
            SetContinuityAgentAvailable(false);
            Continuity.SetAgentConnection(L10n.Error(exception).ToString());
            Pulse.SetAgentConnection(L10n.Error(exception).ToString());
        }
    }

    /// <summary>
    /// Both views get the running flag, but only the view that owns the run gets the scoped label.
    /// For a timeline that means the same library, not pulse, and the same series and area; for
    /// pulse it means the same book. The other view gets an empty string.
    /// </summary>
    private void SetContinuityProgress(string text, bool running = false)
    {
        continuityStatusText = text;
        continuityProgressRunning = running;
        // Example: scope "Timeline · Saga" and text "Done" give "Timeline · Saga · Done"; empty
        // text gives an empty label.
        var label = string.IsNullOrEmpty(text) ? "" : $"{continuityProgressScope} · {text}";
        var currentTimeline = ReferenceEquals(continuityStatusLibrary, desk.Library)
            && continuityOwnerPulse is false
            && Continuity.SeriesId == continuityOwnerSeries
            && Continuity.Area == continuityOwnerArea;
        var currentPulse = ReferenceEquals(continuityStatusLibrary, desk.Library)
            && continuityOwnerPulse
            && Pulse.Book?.Id == continuityOwnerBook;
        Continuity.SetAnalysisStatus(currentTimeline ? label : "", running, currentTimeline);
        Pulse.SetAnalysisStatus(currentPulse ? label : "", running, currentPulse);
        ContinuityGlobalStatus.Text = running ? label : "";
        RefreshContinuityProgressVisibility();
    }

    private void UpdateContinuityProgress(ContinuityAnalysisProgress progress)
    {
        // Progress reports that arrive after the user switched libraries are ignored. Example
        // label: "Reading Chapter 3 · 2 of 5".
        if (ReferenceEquals(continuityStatusLibrary, desk.Library))
            SetContinuityProgress(L10n.F("Reading {0} · {1} of {2}", progress.ChapterTitle,
                progress.CompletedChunks, progress.TotalChunks), true);
    }

    /// <summary>
    /// The banner needs a running analysis, visible book tools and a status that belongs to the
    /// library open now.
    /// </summary>
    private void RefreshContinuityProgressVisibility()
        => ContinuityProgressBanner.IsVisible = continuityProgressRunning && BookTools.IsVisible && ReferenceEquals(continuityStatusLibrary, desk.Library);

    /// <summary>
    /// Cancelling the linked source stops the current run, which then reports "Request stopped"
    /// from its cancellation handler.
    /// </summary>
    private void StopContinuityAnalysis_Click(object? sender, RoutedEventArgs e)
        => continuityOperation?.Cancel();

    /// <summary>
    /// Returns at once if a run is already active, the desk is busy, no library is open or the
    /// library lacks local continuity storage. In pulse mode `bookIds` must hold exactly one id,
    /// because `Single` throws otherwise.
    /// </summary>
    private async Task RunContinuityAnalysisAsync(Guid seriesId, IReadOnlyList<Guid> bookIds, bool pulse, Guid? retryRunId = null)
    {
        if (continuityOperation is not null || desk.Busy || desk.Library is not { } library || library is not ILocalContinuityLibrary store) return;
        // The token is linked to the window lifetime, so closing the window also cancels the run.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(continuityLifetime.Token);
        continuityOperation = cancel;
        continuityRequestLibrary = continuityStatusLibrary = library;
        continuityOwnerArea = "timeline";
        continuityOwnerSeries = seriesId;
        continuityOwnerPulse = pulse;
        continuityOwnerBook = pulse ? bookIds.Single() : null;
        // The pulse history selection version is taken before the run and handed to
        // `SelectAnalysisAsync` once the run finishes.
        var history = Pulse.HistorySelectionVersion;
        continuityProgressScope = pulse
            ? $"{L10n.T("Pulse")} · {desk.Books.FirstOrDefault(b => b.Id == bookIds.Single())?.Title}"
            : $"{L10n.T("Timeline")} · {desk.Series.FirstOrDefault(s => s.Id == seriesId)?.Title}";
        try
        {
            var writing = agentPreferences.WritingPreferences;
            // Guidance is captured before the flush; if the library changed or unsaved edits could
            // not be flushed, the run stops here and `finally` releases the operation.
            var guidance = await SeriesGuidanceSnapshot.CaptureAsync(library, seriesId, writing, cancel.Token);
            if (!ReferenceEquals(library, desk.Library) || !await desk.FlushAsync()) return;
            IContinuityAnalysisAdapter adapter;
            // An injected adapter replaces the agent. Otherwise a fresh connection is resolved and
            // configured with the captured guidance and the model id.
            if (continuityAdapter is not null) adapter = continuityAdapter;
            else
            {
                var connection = await ContinuityConnectionAsync(cancel.Token);
                if (connection is null) throw new AgentRunException(L10n.T("An agent is required for this feature."), false);
                adapter = new ContinuityAgentAnalysisAdapter(connection.Value.Harness, connection.Value.Path) { WritingPreferences = guidance.Overall, SeriesGuidance = guidance.Series, ModelId = connection.Value.ModelId };
            }
            var service = new ContinuityAnalysisService(library, store, adapter, guidance);
            SetContinuityProgress(L10n.T("Belretor is reading your passage… You can keep writing."), true);
            var progress = new Progress<ContinuityAnalysisProgress>(UpdateContinuityProgress);
            string message;
            if (pulse)
            {
                var run = await service.AnalysePulseAsync(bookIds.Single(), progress, cancel.Token, retryRunId);
                // The book is looked up by `run.BookId` so that the report link is saved against
                // the book the run recorded.
                var responsibleBook = (await library.ListBooksAsync()).FirstOrDefault(b => b.Id == run.BookId);
                if (responsibleBook is not null) await SaveManualReportResultAsync(library, responsibleBook, new LocalAgentReportLink("pulse", responsibleBook.Id, run.Id));
                if (ReferenceEquals(library, desk.Library)) await Pulse.SelectAnalysisAsync(library, bookIds.Single(), run.Id, history);
                // A non-empty run error is shown as is; otherwise the run state is localised and
                // shown.
                message = string.IsNullOrEmpty(run.Error) ? L10n.T(run.State) : run.Error;
            }
            else
            {
                var run = await service.ExtractTimelineAsync(seriesId, bookIds, progress, cancel.Token, retryRunId);
                message = string.IsNullOrEmpty(run.Error) ? L10n.T(run.State) : run.Error;
            }
            // Reloading and the final message apply only if the user is still in the library that
            // started the run.
            if (ReferenceEquals(library, desk.Library))
            {
                await ReloadContinuityAsync();
                SetContinuityProgress(message, false);
            }
        }
        catch (OperationCanceledException)
        {
            if (ReferenceEquals(library, desk.Library)) SetContinuityProgress(L10n.T("Request stopped. Your draft is unchanged."), false);
        }
        catch (Exception exception)
        {
            if (ReferenceEquals(library, desk.Library)) SetContinuityProgress(L10n.Error(exception).ToString(), false);
        }
        finally
        {
            // The operation slot is cleared only if it still holds this run's source, so a newer
            // run's slot is never wiped.
            if (ReferenceEquals(continuityOperation, cancel))
            {
                continuityOperation = null;
                continuityRequestLibrary = null;
            }
            // The last status text is kept but marked as no longer running, which also hides the
            // progress banner and the global status.
            if (ReferenceEquals(library, desk.Library)) SetContinuityProgress(continuityStatusText, false);
        }
    }

    /// <summary>
    /// Must be called before the first search runtime is created; after that the models and
    /// preferences are fixed and a call throws.
    /// </summary>
    public void ConfigureContinuitySearch(LocalEmbeddingModelManager models, LocalSemanticSearchPreferences preferences)
    {
        if (continuitySearchRuntime is not null) throw new InvalidOperationException("Configure search dependencies before opening continuity search.");
        continuityModels = models;
        continuitySemanticPreferences = preferences;
    }

    /// <summary>
    /// Keeps one runtime at a time, tied to one library. The same library gets the cached runtime.
    /// A runtime still held for another library makes the call throw, not build a second one.
    /// </summary>
    private ContinuitySearchRuntime SearchRuntime(ILocalLibrary library)
    {
        if (continuitySearchRuntime is not null && ReferenceEquals(library, continuitySearchLibrary)) return continuitySearchRuntime;
        if (continuitySearchRuntime is not null) throw new InvalidOperationException("The previous library search is still closing. Retry shortly.");
        continuityModels ??= new LocalEmbeddingModelManager(LocalEmbeddingModelManager.DefaultCacheDirectory);
        // Preferences get the default path only when running inside App; otherwise they are
        // created with a null path.
        continuitySemanticPreferences ??= new LocalSemanticSearchPreferences(Avalonia.Application.Current is App ? LocalSemanticSearchPreferences.DefaultPath : null);
        continuitySearchLibrary = library;
        return continuitySearchRuntime = new ContinuitySearchRuntime(library, continuityModels, continuitySemanticPreferences);
    }

    private void InitialiseContinuitySearch()
    {
        SelectionChat.ContinuitySearch = async library =>
        {
            // Search needs both knowledge and book-analysis support; without either, no search
            // function is returned.
            if (library is not ILocalKnowledgeLibrary || library is not ILocalBookAnalysisLibrary) return null;
            var runtime = SearchRuntime(library);
            await runtime.InitialiseAsync();
            return runtime.Search;
        };
        continuitySearchView.OpenSource = async (bookId, evidence) =>
        {
            if (desk.Library is not { } owner) return false;
            if ((await owner.ListBooksAsync()).FirstOrDefault(book => book.Id == bookId) is not { } target) return false;
            // The report window is captured before the awaits, so the window closed afterwards is
            // the one open when the source was requested.
            var modal = reportWindow;
            // The guard lambda lets the opener give up if the library changes while it works.
            if (!await OpenExactContinuitySourceAsync(target, evidence, () => ReferenceEquals(owner, desk.Library))) return false;
            if (modal is not null) await modal.RequestCloseAsync();
            FocusManuscript();
            return true;
        };
        continuitySearchView.OpenReference = async (id, kind) =>
        {
            // Needs the series of the last opened search, an open library and a report window that
            // agrees to close.
            if (continuitySearchSeries is not { } series || desk.Library is not { } library || !await CloseReportAsync()) return;
            var entry = (await library.ListBibleEntriesAsync(series)).FirstOrDefault(entry => entry.Id == id);
            // Kind "event" opens the timeline. Any other kind opens characters when the bible
            // entry type is "character", or lore otherwise, including when no entry with that id
            // is found.
            await OpenContinuityAsync(series, kind == "event" ? "timeline" : entry?.EntryType == "character" ? "characters" : "lore", id, true);
        };
        desk.PropertyChanged += async (_, _) =>
        {
            // On a library change the search view is closed and both fields are cleared before the
            // old runtime is awaited. A later `SearchRuntime` call for the new library then builds
            // a fresh runtime.
            if (continuitySearchLibrary is not null && !ReferenceEquals(continuitySearchLibrary, desk.Library))
            {
                continuitySearchView.Close();
                var old = continuitySearchRuntime;
                continuitySearchRuntime = null;
                continuitySearchLibrary = null;
                if (old is not null) await old.DisposeAsync();
            }
        };
        Closing += (_, _) => continuitySearchView.Close();
        // Disposal happens on Closed, after Closing has already shut the search view.
        Closed += async (_, _) =>
        {
            var old = continuitySearchRuntime;
            continuitySearchRuntime = null;
            if (old is not null) await old.DisposeAsync();
        };
    }

    private async Task OpenContinuitySearchAsync(LocalSeries series, LocalBook? book)
    {
        // The navigation snapshot is checked after each await, so a search opened while the user
        // moved elsewhere is not shown.
        var Current = CaptureSupportingNavigation();
        if (desk.Library is not { } library || library is not ILocalKnowledgeLibrary or not ILocalBookAnalysisLibrary) return;
        if (!await CanLeaveBookToolsAsync() || !Current()) return;
        continuitySearchSeries = series.Id;
        await continuitySearchView.OpenAsync(library, series.Id, book?.Id, SearchRuntime(library));
        if (!Current()) return;
        ShowReportSurface(continuitySearchView, L10n.T("Search continuity"));
    }

    private async Task OpenExportAsync(LocalBook? selected = null)
    {
        // Export needs a window that is not closing, an idle desk, an open library, a requested
        // book and permission to leave book tools.
        if (closing || desk.Busy || desk.Library is not { } library || (selected ?? desk.Book) is not { } requested || !await CanLeaveBookToolsAsync() || !ReferenceEquals(library, desk.Library)) return;
        var current = CaptureSupportingNavigation();
        var flushed = false;
        await RunAsync(async () => flushed = await desk.FlushAsync(), true);
        if (!flushed || !current()) return;
        // The book is read again from the library so the export window gets its stored state, not
        // the possibly stale desk copy.
        var selectedBook = (await library.ListBooksAsync()).SingleOrDefault(book => book.Id == requested.Id);
        if (selectedBook is null || !current()) return;
        var window = new ExportWindow(library, selectedBook)
        {
            BeforeCapture = async token =>
            {
                token.ThrowIfCancellationRequested();
                if (closing || desk.Busy || !ReferenceEquals(desk.Library, library) || desk.HasConflict) return false;
                var saved = false;
                await RunAsync(async () => saved = await desk.FlushAsync(), true);
                token.ThrowIfCancellationRequested();
                return saved && ReferenceEquals(desk.Library, library) && !desk.HasConflict;
            }
        };
        // Switching libraries closes the export window. The handler is detached when the window
        // closes, so it does not outlive the window.
        System.ComponentModel.PropertyChangedEventHandler libraryChanged = (_, _) =>
        {
            if (!ReferenceEquals(desk.Library, library)) window.Close();
        };
        desk.PropertyChanged += libraryChanged;
        window.Closed += (_, _) => desk.PropertyChanged -= libraryChanged;
        window.Show(this);
    }

    private void InitialiseFormatting()
    {
        // Selection and caret changes are remembered only while the editor has focus.
        Editor.TextArea.SelectionChanged += (_, _) => RememberManuscriptSelection();
        Editor.TextArea.Caret.PositionChanged += (_, _) => RememberManuscriptSelection();
    }

    /// <summary>
    /// The remembered range lets toolbar buttons, which take focus, still act on the last
    /// manuscript selection.
    /// </summary>
    private void RememberManuscriptSelection()
    {
        if (!Editor.TextArea.IsFocused) return;
        rememberedSelectionStart = Editor.SelectionStart;
        rememberedSelectionLength = Editor.SelectionLength;
    }

    private void RefreshFormattingBar()
    {
        if (FormattingBar is null || editorPreferences is null) return;
        // The bar needs the preference on, focus mode off, a chapter loaded and the desk grid
        // visible; the source-mode button follows the same rule.
        var visible = editorPreferences.Current.FormattingBar && !focusMode && desk.HasChapter && DeskGrid.IsVisible;
        FormattingBar.IsVisible = visible;
        if (SourceModeButton is not null) SourceModeButton.IsVisible = visible;
    }

    private void ApplyManuscriptMark(DeskAction action)
    {
        if (!DeskCommands.CanExecute(action, CommandContext) || Editor.Document is null) return;
        var focused = Editor.TextArea.IsFocused;
        // With focus the live selection is used; without it, the remembered one.
        var start = focused ? Editor.SelectionStart : rememberedSelectionStart;
        var length = focused ? Editor.SelectionLength : rememberedSelectionLength;
        // Any action not listed falls back to bold.
        var mark = action switch
        {
            DeskAction.Italic => ManuscriptMark.Italic,
            DeskAction.Underline => ManuscriptMark.Underline,
            DeskAction.Heading1 or DeskAction.Heading2 or DeskAction.Heading3 => ManuscriptMark.Heading,
            DeskAction.BlockQuote => ManuscriptMark.Quote,
            DeskAction.BulletList => ManuscriptMark.List,
            DeskAction.SceneBreak => ManuscriptMark.SceneBreak,
            DeskAction.InlineCode => ManuscriptMark.Code,
            DeskAction.Link => ManuscriptMark.Link,
            _ => ManuscriptMark.Bold
        };
        // Only Heading2 and Heading3 change the level; every other mark uses 1.
        var level = action switch
        {
            DeskAction.Heading2 => 2,
            DeskAction.Heading3 => 3,
            _ => 1
        };
        var edit = ManuscriptFormat.Apply(Editor.Text ?? "", start, length, mark, level);
        var current = Editor.Text ?? "";
        // An edit with a negative offset or length, or one reaching past the text, is dropped
        // without change.
        if (edit.Offset < 0 || edit.Remove < 0 || edit.Offset + edit.Remove > current.Length) return;
        // An edit that changes neither the text nor the selection is skipped, so nothing is added
        // to undo.
        if (string.Equals(edit.ApplyTo(current), current, StringComparison.Ordinal) && edit.SelectionStart == start && edit.SelectionLength == length) return;
        Editor.Document.Replace(edit.Offset, edit.Remove, edit.Insert);
        // The new selection is clamped to the document. Example: length 10 with SelectionStart 12
        // becomes 10, and the length clamps to 0.
        var selectionStart = Math.Clamp(edit.SelectionStart, 0, Editor.Document.TextLength);
        var selectionLength = Math.Clamp(edit.SelectionLength, 0, Editor.Document.TextLength - selectionStart);
        Editor.Select(selectionStart, selectionLength);
        rememberedSelectionStart = selectionStart;
        rememberedSelectionLength = selectionLength;
        FocusManuscript();
    }

    /// <summary>
    /// Pending edits are flushed before the picker opens, and the import is abandoned if the flush
    /// fails.
    /// </summary>
    private Task ImportBookAsync(Guid? seriesId = null) => RunAsync(async () =>
    {
        if (desk.Library is not { } library || !await desk.FlushAsync()) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = L10n.T("Import book"),
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(L10n.T("Books (EPUB, PDF, DOCX)")) { Patterns = ["*.epub", "*.pdf", "*.docx"], MimeTypes = ["application/epub+zip", "application/pdf", "application/vnd.openxmlformats-officedocument.wordprocessingml.document"] }]
        });
        if (files.Count == 0) return;
        using var file = files[0];
        LocalBook? book;
        // The preview callback opens a new stream on each call and disposes it afterwards. The
        // dialog returns the imported book, or null if the import was cancelled.
        book = await new ImportBookWindow(async token =>
        {
            await using var stream = await file.OpenReadAsync();
            return await BookImportPreview.ReadAsync(stream, file.Name, token);
        }, desk.Series.ToArray(), request => library.ImportBookAsync(request), seriesId).ShowDialog<LocalBook?>(this);
        // The bookshelf is refreshed even when nothing was imported.
        await RefreshBookshelfAsync();
        if (book is null) return;
        // The first chapter is opened only if selecting the new book succeeded.
        if (await desk.SelectBookAsync(book) && desk.Chapters.FirstOrDefault() is { } chapter) await desk.SelectChapterAsync(chapter);
        ShowDesk();
    }, true);

    private BookIndexView bookIndex => BookIndex;
}
