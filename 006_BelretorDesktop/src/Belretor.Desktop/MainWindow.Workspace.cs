/*
 * Wires the window's background behaviour around the editing desk: typing sounds, update checks
 * and their banner, saving and restoring the reader's place, and relaying view requests to their
 * async handlers. Keystrokes from the manuscript or the chapter title pass through AcceptsTyping
 * before a note is played. The update service is attached once, checked when the window opens and
 * on every timer tick, and detached when it closes. Desk, caret, scroll and tab changes restart a
 * debounce timer that ends in RememberWorkspace, while RestoreWorkspaceAsync replays a saved
 * location. The restoringWorkspace and savingWorkspace flags stop these two paths from triggering
 * each other.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit.Document;
using Belretor.Core.Library;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Localization;
using Belretor.Desktop.Setup;
using Belretor.Desktop.Updates;
using Belretor.Desktop.Views;

namespace Belretor.Desktop;

public partial class MainWindow
{
    internal static readonly TimeSpan CloudPollInterval = TimeSpan.FromMinutes(5);

    private void TypingKey(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // Plays nothing unless the sender is an accepted, focused, editable field and the key maps
        // to a note; the pattern also binds that note.
        if (!AcceptsTyping(sender) || TypingVoices.FromKey(e.Key, e.KeyModifiers) is not { } note)
            return;
        // Return in the manuscript on a line of 64 or more characters plays the margin strike
        // instead, so Return after a 70-character line sounds the margin; the chapter title never
        // does.
        if (note.Strike == TypingStrike.Return && ReferenceEquals(sender, Editor.TextArea)
            && ManuscriptLineLength() >= 64)
            note = note with { Strike = TypingStrike.Margin };
        typing.Play(editorPreferences.Current, note);
    }

    private bool AcceptsTyping(object? sender)
    {
        // Every condition must hold: sounds enabled, a chapter open, the desk grid shown, the desk
        // idle and no conflict pending.
        if (!TypingVoices.IsEnabled(editorPreferences.Current) || !desk.HasChapter
            || !DeskGrid.IsVisible || desk.Busy || desk.HasConflict) return false;
        // Only the manuscript text area and the chapter title qualify; any other sender is
        // refused.
        if (ReferenceEquals(sender, Editor.TextArea)) return !Editor.IsReadOnly && Editor.TextArea.IsFocused;
        return ReferenceEquals(sender, ChapterTitle) && !ChapterTitle.IsReadOnly && ChapterTitle.IsFocused;
    }

    /// <summary>Length of the document line the caret rests on.</summary>
    private int ManuscriptLineLength()
    {
        if (Editor.Document is null) return 0;
        // The caret offset is clamped to 0 through TextLength so the line lookup stays inside the
        // document.
        return Editor.Document.GetLineByOffset(
            Math.Clamp(Editor.CaretOffset, 0, Editor.Document.TextLength)).Length;
    }

    private void InitialiseUpdates(DesktopUpdateService? service)
    {
        // Stored even when null, so the banner code sees no update and Settings is told there is
        // no service.
        updates = service;
        Settings.ConfigureUpdates(service);
        if (service is null) return;
        service.PrepareRestart = PrepareUpdateRestartAsync;
        service.Changed += UpdateChanged;
        // The first check runs when the window opens and the timer repeats it afterwards.
        Opened += async (_, _) =>
        {
            updateTimer.Start();
            await service.CheckAsync();
        };
        updateTimer.Tick += async (_, _) => await service.CheckAsync();
        // Closing removes the callback and handler so the service holds nothing of this window.
        Closed += (_, _) =>
        {
            updateTimer.Stop();
            service.PrepareRestart = null;
            service.Changed -= UpdateChanged;
            Settings.ConfigureUpdates(null);
        };
    }

    /// <summary>
    /// Work is posted to the UI thread because it touches controls.
    /// </summary>
    private void UpdateChanged() => Dispatcher.UIThread.Post(() =>
    {
        // Undoes a prepared restart once installation is no longer running, unless the window is
        // closing or preparing to close.
        if (updatePrepared && updates?.Installing != true && !closing && !preparingClose)
            RestoreAfterUpdatePreparation();
        RefreshUpdateBanner();
    });

    private void RefreshUpdateBanner()
    {
        // The banner stays hidden in focus mode and during the introduction, even with a
        // notification pending.
        UpdateBanner.IsVisible = updates?.ShowNotification == true && !focusMode && !Introduction.IsVisible;
        UpdateBannerText.Text = updates?.Available is { } release
            ? L10n.F("Belretor {0} is available when you’re ready.", release.Version) : string.Empty;
    }

    private void ShowUpdate_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        OpenSettings();
        Settings.ShowUpdates();
    }

    private void DismissUpdate_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            updates?.Dismiss();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Only storage failures are caught here; they become a desk notice.
            desk.SetNotice(L10n.M("The update reminder could not be saved. Please check this computer’s storage."));
        }
    }

    private void InitialiseWorkspace(WorkspacePreferences preferences)
    {
        workspacePreferences = preferences;
        // The timer acts as a debounce: the tick stops it, so one burst of changes leads to a
        // single save.
        workspaceSave.Tick += (_, _) =>
        {
            workspaceSave.Stop();
            RememberWorkspace();
        };
        desk.PropertyChanged += (_, _) => ScheduleWorkspaceSave();
        Editor.TextArea.Caret.PositionChanged += (_, _) => ScheduleWorkspaceSave();
        Editor.TextArea.TextView.ScrollOffsetChanged += (_, _) => ScheduleWorkspaceSave();
        ToolsTabs.SelectionChanged += (_, _) => ScheduleWorkspaceSave();
        Closed += (_, _) => workspaceSave.Stop();
    }

    private void ScheduleWorkspaceSave()
    {
        // Nothing is scheduled while restoring, saving, closing, busy or without a library, so a
        // restore in progress is not written back half-done.
        if (restoringWorkspace || savingWorkspace || closing || desk.Busy || !desk.HasLibrary) return;
        // Stopping before starting restarts the countdown, so the save follows the last change of
        // a burst.
        workspaceSave.Stop();
        workspaceSave.Start();
    }

    private void RememberWorkspace()
    {
        // Reentrancy guard; without a library there is no place to record.
        if (restoringWorkspace || savingWorkspace || desk.Library is null) return;
        savingWorkspace = true;
        try
        {
            // The window reopens its deepest surface, not just its Book.
            var series = SeriesWorkspace.IsVisible || Settings.IsVisible && settingsFromSeries;
            // Settings is never stored itself; it counts as the surface it was opened from,
            // otherwise Writing.
            var surface = series ? WorkspaceSurface.Series
                : Bookshelf.IsVisible || Settings.IsVisible && settingsFromBookshelf ? WorkspaceSurface.Bookshelf
                : WorkspaceSurface.Writing;
            // The spelling tab is stored as index 2 whatever its position, and SeriesArea falls
            // back to "characters" outside a series.
            var location = new WorkspaceLocation(
                desk.Library.DirectoryPath,
                desk.Book?.Id,
                desk.Session?.Current?.Id,
                surface,
                chaptersVisible,
                toolsVisible,
                focusMode,
                Editor.SelectionStart,
                Editor.SelectionLength,
                ManuscriptScrollOffset(),
                ToolsTabs.SelectedItem == SpellingTab ? 2 : ToolsTabs.SelectedIndex,
                chaptersWidth,
                toolsWidth)
            {
                SeriesId = series ? SeriesWorkspace.SeriesId : null,
                SeriesArea = series ? SeriesWorkspace.Area : "characters"
            };
            workspacePreferences.Save(location);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            desk.SetNotice(L10n.M("Your place could not be remembered: {0}", L10n.Error(error)));
        }
        finally
        {
            // Cleared in finally so a failed save does not block later ones.
            savingWorkspace = false;
        }
    }

    private async Task RestoreWorkspaceAsync(WorkspaceLocation location)
    {
        // Keeps the restore's own caret, scroll and desk changes from scheduling saves.
        restoringWorkspace = true;
        try
        {
            if (!await desk.OpenLibraryAsync(location.LibraryPath, false)) return;
            await LibraryOpenedAsync();
            if (desk.Books.FirstOrDefault(b => b.Id == location.BookId) is not { } book)
            {
                // A missing Book sends the window to the Series it came from, if that was in view.
                if (location.Surface == WorkspaceSurface.Series && location.SeriesId is { } fallback)
                    await OpenSeriesWorkspaceAsync(fallback, location.SeriesArea);
                return;
            }
            if (!await desk.SelectBookAsync(book)) return;
            var sameChapter = desk.Chapters.FirstOrDefault(c => c.Id == location.ChapterId);
            // The saved scroll is reused only for the same chapter and a finite value, with
            // negatives raised to 0.
            if (sameChapter is not null && double.IsFinite(location.ScrollOffset))
                restoredWithinChapter = Math.Max(0, location.ScrollOffset);
            // A vanished chapter falls back to the first one; a book with no chapters skips
            // selection.
            var chapter = sameChapter ?? desk.Chapters.FirstOrDefault();
            if (chapter is not null && !await desk.SelectChapterAsync(chapter))
                return;
            chaptersVisible = location.ChaptersVisible;
            toolsVisible = location.ToolsVisible;
            focusMode = location.FocusMode;
            // Below 1180 pixels both panes can't fit, so the chapters pane gives way, as in
            // WindowSizeChanged.
            if (Bounds.Width < 1180 && chaptersVisible && toolsVisible) chaptersVisible = false;
            // The tools pane opens on the chat tab.
            ToolsTabs.SelectedItem = ChatTab;
            await RefreshIndexContextAsync();
            ShowDesk();
            // With tools visible, the chat is reattached to the current chapter's scope.
            if (toolsVisible && desk.Library is { } restoredLibrary
                && SelectionChat.CaptureCurrentChapter?.Invoke() is { } scope)
                await SelectionChat.AttachScopeAsync(restoredLibrary, Belretor.Core.Library.LocalAgentScope.From(scope), scope, false);
            if (sameChapter is not null)
            {
                // Clamped to the current text: a saved start 500 and length 40 in a 450-character
                // document become start 450, length 0.
                var start = Math.Clamp(location.SelectionStart, 0, Editor.Document.TextLength);
                Editor.Select(start, Math.Clamp(location.SelectionLength, 0, Editor.Document.TextLength - start));
                // Runs at Loaded priority after UpdateLayout so the scroll viewer has a real
                // extent.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    UpdateLayout();
                    // The roll may still be keeping the visited chapter in view.
                    if (rollActive) return;
                    var drafterScroll = Editor.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
                    if (drafterScroll is not null)
                    {
                        var previous = double.IsFinite(location.ScrollOffset)
                            ? Math.Max(0, location.ScrollOffset) : 0;
                        // Offset capped at extent minus viewport: saved 900, extent 1200, viewport
                        // 500 gives 700.
                        drafterScroll.Offset = new Avalonia.Vector(0,
                            Math.Min(previous, Math.Max(0, drafterScroll.Extent.Height - drafterScroll.Viewport.Height)));
                    }
                }, DispatcherPriority.Loaded);
            }
            // The outer surface is applied last, on top of the restored writing state.
            if (location.Surface == WorkspaceSurface.Bookshelf)
                ShowBookshelf();
            else if (location.Surface == WorkspaceSurface.Series && location.SeriesId is { } seriesId)
                await OpenSeriesWorkspaceAsync(seriesId, location.SeriesArea);
        }
        catch (Exception error)
        {
            // Any failure is reported and shown as a library-open notice for the saved path.
            Diagnostics.DesktopSentry.Capture(error, Diagnostics.DesktopOperation.WorkspaceRestore);
            desk.SetNotice(LibraryOpenFailure.Notice(location.LibraryPath, error));
        }
        finally
        {
            // Always cleared, so saving resumes after success, early return or failure.
            restoringWorkspace = false;
        }
    }

    /// <summary>
    /// Adapts a callback to the async handler; the caller cannot await it.
    /// </summary>
    private async void ExecuteDeskAction(DeskAction action)
    {
        await ExecuteAsync(action);
    }

    private void ReplayIntroduction()
    {
        ShowIntroduction(true);
    }

    private async void OpenLink(Uri uri)
    {
        try
        {
            // A false result and an exception produce the same notice.
            if (!await Launcher.LaunchUriAsync(uri))
                desk.SetNotice(L10n.M("Could not open your browser. Check your default browser setting."));
        }
        catch (Exception)
        {
            desk.SetNotice(L10n.M("Could not open your browser. Check your default browser setting."));
        }
    }

    private async void NewSeriesRequested()
    {
        await NewSeriesAsync();
    }

    private async void NewBookRequested(Guid? series)
    {
        await NewBookAsync(series);
    }

    private async void ImportBookRequested(Guid? series)
    {
        await ImportBookAsync(series);
    }

    private async void ExportBookRequested(LocalBook book)
    {
        await OpenExportAsync(book);
    }

    private async void OpenShelfBookRequested(LocalBook book)
    {
        await OpenShelfBookAsync(book);
    }

    private async void SeriesReferenceRequested(Guid series)
    {
        await OpenSeriesReferenceAsync(series);
    }

    private async void ChangeCoverRequested(LocalBook book, bool remove)
    {
        await ChangeShelfCoverAsync(book, remove);
    }

    private void ReleaseViews(object? sender, EventArgs e)
    {
        // Frees bookshelf artwork and stops settings checks when this handler fires.
        Bookshelf.ReleaseArtwork();
        Settings.StopChecks();
    }

    private void IntroductionCompleted()
    {
        CompleteIntroduction(introductionFromSettings);
    }

    private async void NewLibraryRequested()
    {
        await NewLibraryAsync();
    }

    private async void OpenLibraryRequested()
    {
        await OpenLibraryAsync();
    }

    private void EditorDocumentChanged(object? sender, DocumentChangedEventArgs change)
    {
        // Moves the Document_Changed subscription to the new document so only the shown document
        // reports edits.
        if (change.OldDocument is { } previous)
            previous.Changed -= Document_Changed;
        if (change.NewDocument is { } current)
            current.Changed += Document_Changed;
    }

    private void DeskPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reacts only when the library instance or book id actually changes.
        if (ReferenceEquals(selectionLibrary, desk.Library) && selectionBook == desk.Book?.Id) return;
        reportNavigation++;
        selectionLibrary = desk.Library;
        selectionBook = desk.Book?.Id;
        var scope = SelectionChat.Scope;
        // A series scope survives only if it matches the new library and the book's series; any
        // other scope is cleared.
        if (scope?.Kind != "series" || scope.LibraryId != desk.Library?.Info.Id || scope.SeriesId != desk.Book?.SeriesId)
            SelectionChat.ClearScope();
        menuPassage = null;
    }

    private void ControlsChanged(object? sender, EventArgs e)
    {
        UpdateControls();
    }

    private void WindowSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Narrowing below 1180 with both panes shown hides chapters and reapplies the layout;
        // otherwise panes are only resized.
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
    }
}
