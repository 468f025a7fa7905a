/*
 * Hosts the writing desk: the constructor binds a view model to the editor, the panes, the
 * bookshelf, the settings and introduction screens, and the platform window chrome. When the
 * window opens, it shows the introduction or starts from the command-line arguments. Writing
 * actions go through RunAsync, which runs one at a time: a call made while the desk is busy is
 * dropped. Editor text reaches the session through Document_Changed and CaptureEdit, and session
 * text returns through UpdateEditor; the updating flag stops the editor from echoing its own
 * writes. The shownBody copy of the last displayed text lets an edit spot an editor that has
 * drifted, and repaint it instead of saving stray text.
 */
#region
#pragma warning disable CS0618
using System.ComponentModel;
using System.Text.Json;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Appearance;
using Belretor.Desktop.Cloud;
using Belretor.Desktop.Diagnostics;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Localization;
using Belretor.Desktop.Setup;
using Belretor.Desktop.Spelling;
using Belretor.Desktop.Updates;
using Belretor.Desktop.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Belretor.AgentTools;
using Belretor.Core.Library;
using Belretor.Desktop.ViewModels;
using Sentry;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Search;
#endregion
#pragma warning restore CS0618

namespace Belretor.Desktop;

public partial class MainWindow : Window
{

    public MainWindow(
        string[] args,
        DeskViewModel viewModel,
        AppearancePreferences? preferences = null,
        IntroductionPreferences? introduction = null,
        EditorPreferences? editorOptions = null,
        WorkspacePreferences? workspace = null,
        AgentPreferences? agents = null,
        SpellingWords? spellingWords = null,
        ReportingPreferences? reportingPreferences = null,
        string? installCounts = null)
    {
        desk = viewModel;
        // Each preference object comes from the explicit argument first, then from the running
        // App, then from a fresh default, so the window can also be built without an App.
        appearance = preferences
            ?? (Application.Current as App)?.Appearance
            ?? new();
        introductionPreferences = introduction
            ?? (Application.Current as App)?.Introduction
            ?? new();
        reporting = reportingPreferences ?? ReportingPreferences.Shared;
        installCountPath = installCounts ?? DesktopInstallCount.DefaultPath;
        startupArgs = args;
        // The named controls used below, such as WindowHeader and Editor, exist only after this
        // call, so it must come before every Initialise step.
        InitializeComponent();
        DataContext = desk;
        InitialiseReferences(
            editorOptions
            ?? (Application.Current as App)?.Editor
            ?? new());
        InitialiseBreaks();
        InitialiseTyping();
        InitialiseFormatting();
        InitialiseLanguage();
        InitialiseUpdates(
            (Application.Current as App)?.Updates);
        InitialiseWorkspace(
            workspace
            ?? (Application.Current as App)?.Workspace
            ?? new());
        InitialiseRoll();
        InitialisePaneSizing();
        if (mac)
        {
            ExtendClientAreaToDecorationsHint = true;
            ExtendClientAreaTitleBarHeightHint = 60;
            MacWritingChrome.Attach(this);
            WindowHeader.MinHeight = MacWritingChrome.HeaderHeight;
            WindowHeader.Padding = new(112, 12, 24, 12);
        }
        else if (OperatingSystem.IsWindows())
        {
            WindowsWritingChrome.Attach(this, WindowsWritingChrome.HeaderHeight);
            // The right padding reserves CaptionReserve so that header content stays clear of the
            // caption area that WindowsWritingChrome attaches.
            WindowHeader.Padding = new(22, 8, WindowsWritingChrome.CaptionReserve, 8);
        }
        Settings.SetAppearance(appearance.Current);
        Introduction.SetAppearance(appearance.Current);
        Settings.AppearanceRequested += SetAppearance;
        Introduction.AppearanceRequested += SetAppearance;
        Settings.CommandRequested += async action => await ExecuteAsync(action);
        Settings.IntroductionRequested += () => ShowIntroduction(true);
        InitialiseAgents(agents
            ?? (Application.Current as App)?.Agents
            ?? new());
        InitialiseSelection();
        InitialiseContinuity();
        InitialiseBookTools();
        InitialiseIndex();
        InitialiseSeriesWorkspace();
        InitialiseSeriesGuidance();
        InitialiseSpelling(
            spellingWords
            ?? (Application.Current as App)?.SpellingWords
            ?? new());
        Settings.ConfigureServices(
            agentPreferences,
            (Application.Current as App)?.Cloud ?? new());
        InitialiseCloud((Application.Current as App)?.Cloud ?? new());
        Settings.LinkRequested += async uri =>
        {
            try
            {
                // A false return and a thrown exception end the same way, with the same notice,
                // and the window carries on.
                if (!await Launcher.LaunchUriAsync(uri))
                    desk.SetNotice(L10n.M("Could not open your browser. Check your default browser setting."));
            }
            catch (Exception)
            {
                desk.SetNotice(L10n.M("Could not open your browser. Check your default browser setting."));
                // Writing, saves, repair, and title switching must outlive link or agent-host failures.
            }
        };
        Bookshelf.NewSeriesRequested += async () => await NewSeriesAsync();
        Bookshelf.SettingsRequested += OpenSettings;
        Bookshelf.NewBookRequested += async series => await NewBookAsync(series);
        Bookshelf.ImportRequested += async series => await ImportBookAsync(series);
        Bookshelf.ExportRequested += async book => await OpenExportAsync(book);
        Bookshelf.BookRequested += async book => await OpenShelfBookAsync(book);
        Bookshelf.ReferenceRequested += async series => await OpenSeriesReferenceAsync(series);
        Bookshelf.CoverRequested += async (book, remove) => await ChangeShelfCoverAsync(book, remove);
        Closed += (_, _) =>
        {
            // Closing releases the bookshelf artwork and stops the settings checks.
            Bookshelf.ReleaseArtwork();
            Settings.StopChecks();
        };
        Introduction.SetReporting(reporting.Enabled);
        Introduction.ReportingConfirmed += ConfirmReporting;
        Introduction.Skipped += () => CompleteIntroduction(introductionFromSettings);
        Introduction.CreateLibraryRequested += async () => await NewLibraryAsync();
        Introduction.OpenLibraryRequested += async () => await OpenLibraryAsync();

        ApplyTypography();
        desk.DraftReplaced += UpdateEditor;
        search = SearchPanel.Install(Editor);
        var searchLanguage = new Belretor.Desktop.Localization.SearchLocalization(search);
        Closed += (_, _) => searchLanguage.Dispose();
        Editor.DocumentChanged += EditorDocumentChanged;
        // Only the document present at construction is subscribed here.
        if (Editor.Document is { } document)
            document.Changed += Document_Changed;
        // This is a snapshot: only buttons in the logical tree now, and only those whose Tag is a
        // string, are collected.
        commandButtons.AddRange(this.GetLogicalDescendants().OfType<Button>().Where(b => b.Tag is string));
        // Any property change on the view model refreshes control state and resyncs the roll.
        desk.PropertyChanged += (_, _) =>
        {
            UpdateControls();
            SyncRollWithChapters();
        };
        Editor.TextArea.SelectionChanged += (_, _) => UpdateControls();
        SizeChanged += (_, _) =>
        {
            // A narrow window cannot afford all three panes: defer the chapter pane first.
            if (Bounds.Width < 1180 && chaptersVisible && toolsVisible)
            {
                chaptersVisible = false;
                ApplyPanes();
            }
            else
            {
                ResizePanes();
            }

            UpdateHeaderIdentity();
        };
        UpdateEditor();
        UpdateControls();
        ApplyPanes();
        autosave.Tick += async (_, _) =>
        {
            // A save runs only when the desk is idle, the session has unsaved changes and there is
            // no conflict. Passing false keeps the editor writable while it saves, and a tick
            // during a busy action is skipped rather than queued.
            if (!desk.Busy && desk.Session?.IsDirty == true && !desk.HasConflict)
                await RunAsync(() => desk.SaveAsync("autosave"), false);
        };
        autosave.Start();
        AddHandler(KeyDownEvent, Shortcut, RoutingStrategies.Tunnel);
        Closing += ClosingAsync;
        Opened += async (_, _) =>
        {
            // Until reporting has been chosen, the introduction shows instead (not from settings)
            // and the command-line arguments are not processed.
            if (!reporting.ReportsAllowed)
            {
                ShowIntroduction(false);
                return;
            }

            await StartFromArgumentsAsync();
        };
    }

    private void ConfirmReporting(bool enabled)
    {
        try
        {
            // Only file-system and permission errors are caught here; they become a notice and
            // leave the writing usable.
            FirstRunReporting.Choose(reporting, enabled, DesktopSentry.Release, installCountPath);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            desk.SetNotice(L10n.M("Your writing is available, but the introduction preference could not be saved: {0}", L10n.Error(error)));
        }
    }

    private async Task StartFromArgumentsAsync()
    {
        // The flag makes the arguments act once even if this is reached again.
        if (argumentsStarted)
            return;

        argumentsStarted = true;
        // Two accepted command-line forms: (no args), and --library <existing>.
        // A library is never created from the command line — that is what the
        // Start Here buttons and Library > New Library are for — and a new library
        // may be invisible to the writer if the path is mistyped.
        if (startupArgs.Length == 2 && startupArgs[0] == "--library")
        {
            await RunAsync(async () =>
            {
                if (await desk.OpenLibraryAsync(startupArgs[1], false))
                    await LibraryOpenedAsync();
            });
        }
        else if (startupArgs.Length != 0)
        {
            desk.SetNotice(L10n.M("Use --library <existing-library-folder>, or start without arguments to choose a folder."));
        }
        else if (!desk.HasLibrary && workspacePreferences.Current is { } location)
        {
            await RunAsync(() => RestoreWorkspaceAsync(location));
        }
        else if (!desk.HasLibrary && !introductionPreferences.Completed
            && !Introduction.IsVisible)
        {
            ShowIntroduction(false);
        }
    }

    private async Task RunAsync(Func<Task> action, bool protectDraft = true)
    {
        if (desk.Busy)
            return;

        // The book id and the library reference are kept so that the finally block can tell
        // whether the action switched either one.
        var previousBook = desk.Book?.Id;
        var previousLibrary = desk.Library;
        desk.SetBusy(true);
        desk.SetNotice("");
        // By default the draft is read-only while the action runs, so typing cannot race a save or
        // a chapter switch.
        Editor.IsReadOnly = protectDraft;
        ChapterTitle.IsReadOnly = protectDraft;
        try
        {
            try
            {
                // Every exception is reported to Sentry and shown as a notice, so no action can
                // take the window down.
                await action();
            }
            catch (Exception error)
            {
                DesktopSentry.Capture(error, DesktopOperation.WritingAction);
                desk.SetNotice(L10n.Error(error));
            }
        }
        finally
        {
            // The pickers are resynced under the updating flag so that their SelectionChanged
            // handlers do not start a nested action.
            updating = true;
            BookPicker.SelectedItem = desk.Book;
            ChapterPicker.SelectedItem = desk.Chapters.FirstOrDefault(c => c.Id == desk.Session?.Current?.Id);
            updating = false;
            // The index context refreshes only when the library pane is visible, the window is not
            // closing and the book or library actually changed. Its failures are shown, not
            // rethrown.
            if (!closing && LibraryPane.IsVisible && (previousBook != desk.Book?.Id || !ReferenceEquals(previousLibrary, desk.Library)))
            {
                try { await RefreshIndexContextAsync(); }
                catch (Exception error)
                {
                    if (!closing)
                        desk.SetNotice(L10n.Error(error));
                }
            }

            // Read-only is not restored to the earlier value; it follows closing and
            // updatePrepared, so the draft stays locked during shutdown or a prepared update.
            Editor.IsReadOnly = closing || updatePrepared;
            ChapterTitle.IsReadOnly = closing || updatePrepared;
            desk.SetBusy(false);
        }
    }

    private void Document_Changed(object? sender, DocumentChangeEventArgs change)
    {
        if (updating || desk.Session?.Current is null)
            return;

        // A clean session whose body still matches what was shown, but whose pre-change text
        // differs from it, means the editor no longer holds what this window displayed. It is
        // repainted from the session instead of saving that text.
        if (!desk.Session.IsDirty && shownBody == desk.Session.Body && TextBefore(change) != shownBody)
        {
            Dispatcher.UIThread.Post(UpdateEditor);
            return;
        }

        shownTitle = ChapterTitle.Text ?? "";
        shownBody = Editor.Text ?? "";
        // The body is cached per chapter for the roll view, and while the roll is active the
        // rollFit timer restarts so refitting waits for a pause in typing.
        if (desk.Session.Current is { } current) rollBodies[current.Id] = shownBody;
        desk.Session.Edit(shownTitle, shownBody);
        if (rollActive)
        {
            rollFit.Stop();
            rollFit.Start();
        }
    }

    /// <summary>The editor's text as it stood before this change: the change names what it
    /// put where, so the text it replaced is recoverable from its own parts.</summary>
    private string TextBefore(DocumentChangeEventArgs change)
    {
        var current = Editor.Document.Text ?? "";
        var removed = change.RemovedText?.Text ?? "";
        // Example: the text is now "abXYef" after inserting "XY" at offset 2 in place of "cd", so
        // the result is "ab" + "cd" + "ef" = "abcdef". If the offset or the insertion falls
        // outside the current text, the current text is returned unchanged.
        return change.Offset < 0
            || change.Offset > current.Length
            || change.InsertionLength > current.Length - change.Offset
            ? current
            : string.Concat(
                current.AsSpan(0, change.Offset),
                removed,
                current.AsSpan(change.Offset + change.InsertionLength));
    }

    private void CaptureEdit()
    {
        if (updating || desk.Session?.Current is null)
            return;

        // This is the same drift check as in Document_Changed, but it compares the editor's
        // current text, because a title edit carries no document change.
        if (!desk.Session.IsDirty && (Editor.Text ?? "") != shownBody && shownBody == desk.Session.Body)
        {
            Dispatcher.UIThread.Post(UpdateEditor); // self-heal deferred
            return;
        }

        shownTitle = ChapterTitle.Text ?? "";
        shownBody = Editor.Text ?? "";
        desk.Session.Edit(shownTitle, shownBody);
    }

    private void UpdateEditor()
    {
        // The flag makes Document_Changed ignore the Text assignment below, so loading a chapter
        // never marks the session dirty.
        updating = true;
        try
        {
            ChapterTitle.Text = shownTitle = desk.Session?.Title ?? "";
            Editor.Text = shownBody = desk.Session?.Body ?? "";
            Editor.Document.UndoStack.ClearAll();  // one chapter's undo history must not outlive that chapter
            Welcome.IsVisible = !desk.HasChapter;
            if (desk.Session?.Current is { } current) rollBodies[current.Id] = shownBody;
        }
        finally
        {
            updating = false;
        }
        // The roll is queued after the flag is cleared and the cache is updated, so it sees the
        // new body.
        QueueRoll();
    }

    private Task NewLibraryAsync() => RunAsync(async () =>
    {
        if (!await CanLeaveBookToolsAsync())
            return;

        var title = await DeskDialogs.AskAsync(this, L10n.T("New library"), L10n.T("Library name"));
        if (title is null)
            return;

        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = L10n.T("Choose a new or empty library folder"),
            AllowMultiple = false
        });
        // A cancelled picker, or a folder with no local path, leaves path null and nothing
        // happens. The true argument and the name go to OpenLibraryAsync for a new library.
        var path = folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
        if (path is not null && await desk.OpenLibraryAsync(path, true, title))
        {
            BookPicker.SelectedItem = null;
            await LibraryOpenedAsync();
        }
    });

    private Task OpenLibraryAsync() => RunAsync(async () =>
    {
        if (!await CanLeaveBookToolsAsync())
            return;

        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = L10n.T("Open Belretor library folder"),
            AllowMultiple = false
        });
        if (folders.Count == 0 || folders[0].TryGetLocalPath() is not { } path)
            return;

        // A folder counts as a library only if library.json exists there; otherwise nothing is
        // opened.
        if (!File.Exists(Path.Combine(path, "library.json")))
        {
            desk.SetNotice(L10n.M("This folder is not a Belretor library. Choose your existing library folder, or create a new library in an empty folder."));
            return;
        }

        if (await desk.OpenLibraryAsync(path, false, null))
        {
            BookPicker.SelectedItem = null;
            await LibraryOpenedAsync();
        }
    });

    private Task NewBookAsync(Guid? seriesId = null) => RunAsync(async () =>
    {
        // Creation stops if there is no library, if the book tools refuse to be left, or if
        // flushing the current draft fails.
        if (desk.Library is null || !await CanLeaveBookToolsAsync() || !await desk.FlushAsync())
            return;

        var title = await DeskDialogs.AskAsync(this, L10n.T("New book"), L10n.T("Book title"));
        if (title is null)
            return;

        var book = await desk.CreateBookAsync(title, seriesId);
        ShowDesk();
        // The new book is selected under the updating flag so that Book_Changed does not select it
        // a second time.
        updating = true;
        BookPicker.SelectedItem = book;
        updating = false;
    });

    private Task NewChapterAsync() => RunAsync(async () =>
    {
        if (desk.Book is null)
        {
            desk.SetNotice(L10n.M("Create or select a book before adding a chapter."));
            return;
        }

        var title = await DeskDialogs.AskAsync(this, L10n.T("New chapter"), L10n.T("Chapter title"));
        if (title is null)
            return;

        var chapter = await desk.CreateChapterAsync(title);
        updating = true;
        ChapterPicker.SelectedItem = chapter;
        updating = false;
        FocusManuscript();
    });

    private async void Book_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // This is an async void handler, so RunAsync's catch is what keeps its errors from
        // escaping. The book switches only after the index and the open report both agree to
        // close.
        if (updating || desk.Busy || BookPicker.SelectedItem is not LocalBook book)
            return;

        await RunAsync(async () =>
        {
            if (await bookIndex.CanLeaveAsync() && await CloseReportAsync())
                await desk.SelectBookAsync(book);
        });
    }

    private async void Chapter_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (updating || desk.Busy || ChapterPicker.SelectedItem is not LocalChapterSummary chapter)
            return;

        // Jump and follow state are reset before loading, so a scroll or reveal still pending for
        // the old chapter cannot act on the new one. The jump is cancelled if the selection fails.
        jumpToChapter = true;
        followGeneration++;
        holdOffset = null;
        pendingReveal = null;
        await RunAsync(async () =>
        {
            if (!await desk.SelectChapterAsync(chapter))
                jumpToChapter = false;
        });
    }

    private void Title_Changed(object? sender, TextChangedEventArgs e)
    {
        CaptureEdit();
        if (desk.Session?.Current is not { } current)
            return;

        // The new title is pushed into every break view of the current chapter's slices in the
        // manuscript stack.
        foreach (var slice in ManuscriptStack.Children.OfType<ChapterSliceView>())
        {
            if (slice.ChapterId != current.Id)
                continue;

            foreach (var chapterBreak in slice.Children.OfType<ChapterBreakView>())
                chapterBreak.SetTitle(ChapterTitle.Text ?? "");
        }
    }

    private void Find()
    {
        search.Open();
        // The template is applied at once so that the panel's parts exist, and reactivation is
        // posted at Loaded priority, after layout.
        search.ApplyTemplate();
        Dispatcher.UIThread.Post(search.Reactivate, DispatcherPriority.Loaded);
    }

    private void FocusManuscript()
    {
        // Focus is deferred to Loaded priority so it lands after the pane changes are laid out,
        // and only when a chapter is open on a visible desk.
        Dispatcher.UIThread.Post(() =>
        {
            if (desk.HasChapter && DeskGrid.IsVisible)
                Editor.TextArea.Focus();
        }, DispatcherPriority.Loaded);
    }

    private void ApplyPanes()
    {
        RefreshUpdateBanner();
        // Focus mode hides both side panes whatever their own flags say.
        LibraryPane.IsVisible = !focusMode && chaptersVisible;
        GuidancePane.IsVisible = !focusMode && toolsVisible;
        ResizePanes();
        Brand.IsVisible = !DeskGrid.IsVisible;
        BookToolsButton.IsVisible = true;
        ChaptersButton.IsVisible = ToolsButton.IsVisible = !focusMode;
        FocusButton.Content = focusMode ? L10n.T("Leave focus") : L10n.T("Focus");
        ChaptersButton.Classes.Set("active", LibraryPane.IsVisible);
        ToolsButton.Classes.Set("active", GuidancePane.IsVisible);
        RefreshFormattingBar();
        FocusButton.Classes.Set("active", focusMode);
        SourceModeButton.Classes.Set("active", manuscriptSource);
        // The && binds tighter, so this reads as: shown on the bookshelf, or shown on the desk
        // outside focus mode.
        SettingsButton.IsVisible = Bookshelf.IsVisible || DeskGrid.IsVisible && !focusMode;
        BookshelfButton.IsVisible = desk.HasLibrary && (Bookshelf.IsVisible || DeskGrid.IsVisible && !focusMode);
        UpdateHeaderIdentity();
        FocusManuscript();
        // Every pane change ends by scheduling a workspace save.
        ScheduleWorkspaceSave();
    }
}
