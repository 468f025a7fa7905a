/*
 * Hosts the series workspace inside the main window: it wires workspace and reference index
 * events, opens the characters, lore or timeline area for a series, moves the shared selection
 * chat between the writing layout and the workspace, and prepares the window for shutdown or an
 * update restart. Opening a series takes a new seriesNavigation version and a captured navigation
 * check, and re-tests both after each await, so a superseded request returns Failed without
 * changing the view. Shutdown preparation freezes the window, flushes the desk, settles the chat
 * and book analysis, flushes again, then either marks the update prepared or closes the desk and
 * cancels the cloud work.
 */
using Avalonia.Controls;
using Belretor.Core.Library;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Localization;
using Belretor.Desktop.Views;

namespace Belretor.Desktop;

public partial class MainWindow
{
    private void InitialiseSeriesWorkspace()
    {
        // Remembered so RemountWritingChat can put the chat control back after the series
        // workspace has borrowed it.
        writingChatParent = SelectionChat.Parent as Panel;
        SeriesWorkspace.AreaRequested += area =>
            _ = OpenSeriesWorkspaceAsync(SeriesWorkspace.SeriesId!.Value, area);
        SeriesWorkspace.ChatRequested += () => _ = ShowSeriesChatAsync();
        SeriesWorkspace.NewBookRequested += seriesId => _ = NewBookAsync(seriesId);
        SeriesWorkspace.ImportRequested += seriesId => _ = ImportBookAsync(seriesId);
        SeriesWorkspace.SettingsRequested += OpenSettings;

        var index = SeriesWorkspace.ReferenceIndex;
        // The reference index owns a library only while that library is the desk's current one.
        index.OwnsLibrary = source => ReferenceEquals(source, desk.Library);
        index.PresentReference = async (dialog, title) => await OpenSupportingSurfaceAsync(index, dialog, title);
        index.DiscussRequested += entry => _ = ShowSeriesChatAsync(entry);
        index.EvidenceRequested += entry => InspectEntry(entry);
        index.PendingReviewRequested += content => OpenSeriesProposals(index, content);
        index.Saved += async () => await GuardIndexAsync(desk.RefreshReferencesAsync);
        index.Error += message => desk.SetNotice(message);
        desk.ReferencesChanged += WritingReferenceChanged;
        Closed += (_, _) =>
        {
            desk.ReferencesChanged -= WritingReferenceChanged;
        };
    }

    /// <summary>
    /// async void because it is an event handler; GuardIndexAsync wraps the reload.
    /// </summary>
    private async void WritingReferenceChanged() => await GuardIndexAsync(SeriesWorkspace.ReferenceIndex.ReloadAsync);

    /// <summary>
    /// The continuity view is asked only when the timeline area is shown and its host really holds
    /// Continuity.
    /// </summary>
    private async Task<bool> CanLeaveSeriesWorkspaceAsync()
    {
        if (!await SeriesWorkspace.ReferenceIndex.CanLeaveAsync()) return false;
        return SeriesWorkspace.Area != "timeline" ||
            SeriesWorkspace.FindControl<ContentControl>("SeriesTimelineHost")?.Content != Continuity ||
            await Continuity.CanLeaveAsync();
    }

    private Task<BookIndexOpenResult> OpenSeriesWorkspaceAsync(Guid seriesId, string area) =>
        OpenSeriesWorkspaceCoreAsync(seriesId, area);

    private async Task<BookIndexOpenResult> OpenSeriesWorkspaceCoreAsync(Guid seriesId, string area,
        Guid? entryId = null)
    {
        // An unknown area throws before any state or navigation counter is touched.
        if (area is not ("characters" or "lore" or "timeline")) throw new ArgumentException("Unknown series area.", nameof(area));
        var Current = CaptureSupportingNavigation();
        var library = desk.Library;
        // A busy desk blocks opening unless a saved workspace is being restored.
        if (library is null ||
            (desk.Busy && !restoringWorkspace) || !await CanLeaveBookToolsAsync() ||
            !Current()) return BookIndexOpenResult.Failed;
        // Incrementing seriesNavigation invalidates earlier openings and any series chat mount
        // that read the old value.
        var version = ++seriesNavigation;
        bool StillRequested() => version == seriesNavigation && Current();
        try
        {
            var series = (await library.ListSeriesAsync()).FirstOrDefault(x => x.Id == seriesId);
            if (!StillRequested()) return BookIndexOpenResult.Failed;
            // A series that no longer exists sends the user back to a refreshed bookshelf.
            if (series is null)
            {
                await RefreshBookshelfAsync();
                if (StillRequested()) ShowBookshelf();
                return BookIndexOpenResult.Failed;
            }
            // Hides the workspace while a different series loads, so the previous series' content
            // is not shown meanwhile.
            if (SeriesWorkspace.SeriesId != seriesId) SeriesWorkspace.IsVisible = false;
            seriesWorkspaceLibrary = library;
            // The timeline area opens Continuity at the optional entry and embeds it in the
            // workspace with its own navigation buttons hidden.
            if (area == "timeline")
            {
                SeriesWorkspace.ShowSeries(series, area);
                await Continuity.OpenAsync(library, series, "timeline", entryId);
                if (!StillRequested()) return BookIndexOpenResult.Failed;
                HideContinuityNavigation(true);
                SeriesWorkspace.MountTimeline(Continuity);
            }
            else
            {
                var referenceResult = await SeriesWorkspace.ReferenceIndex.OpenAsync(
                    library, series, null, [], null);
                // A result other than Opened is passed back. The bookshelf is shown only when the
                // workspace is not already showing this series and the result is not KeptPrevious,
                // so a kept previous view stays as it was.
                if (referenceResult != BookIndexOpenResult.Opened)
                {
                    if (StillRequested() &&
                        ((!SeriesWorkspace.IsVisible ||
                            SeriesWorkspace.SeriesId != seriesId) &&
                            referenceResult != BookIndexOpenResult.KeptPrevious))
                        ShowBookshelf();
                    return referenceResult;
                }
                if (!StillRequested()) return BookIndexOpenResult.Failed;
                SeriesWorkspace.ShowSeries(series, area);
                await SeriesWorkspace.ReferenceIndex.SelectAreaAsync(
                    area == "characters" ? BookIndexArea.Characters : BookIndexArea.Lore, null);
                if (!StillRequested()) return BookIndexOpenResult.Failed;
            }
            desk.SetNotice("");
            ShowSeriesWorkspace();
            return BookIndexOpenResult.Opened;
        }
        catch (Exception exception)
        {
            // Errors from a request that is no longer current are dropped without a notice.
            if (!StillRequested()) return BookIndexOpenResult.Failed;
            ShowBookshelf();
            desk.SetNotice(L10n.Error(exception));
            return BookIndexOpenResult.Failed;
        }
    }

    /// <summary>
    /// Puts Continuity into series-page presentation and hides its navigation buttons and composer;
    /// names that are not found are skipped.
    /// </summary>
    private void HideContinuityNavigation(bool embedded = false)
    {
        Continuity.UseSeriesPagePresentation(embedded);
        foreach (var name in new[]
        {
            "ContinuityBookshelfButton", "ContinuityWritingButton",
            "ContinuityCharactersButton", "ContinuityLoreButton", "ContinuityTimelineButton",
            "ContinuityAgentComposer"
        })
            if (Continuity.FindControl<Control>(name) is { } control) control.IsVisible = false;
    }

    private void ShowSeriesWorkspace()
    {
        // Incrementing reportNavigation invalidates report navigation that is still in progress.
        reportNavigation++;
        BookTools.IsVisible = Bookshelf.IsVisible = DeskGrid.IsVisible =
            DeskFooter.IsVisible = DeskActions.IsVisible = Settings.IsVisible =
            Introduction.IsVisible = Pulse.IsVisible = false;
        SeriesWorkspace.IsVisible = true;
        Continuity.IsVisible = SeriesWorkspace.Area == "timeline";
        Brand.IsVisible = BookshelfButton.IsVisible = true;
        SettingsButton.IsVisible = false;
        BookshelfButton.Classes.Set("active", false);
        // Back to writing is offered only when a book is open.
        ReturnToDeskButton.IsVisible = desk.HasBook;
        ReturnToDeskButton.Content = L10n.T("Back to writing");
        UpdateHeaderIdentity();
        UpdateControls();
        ScheduleWorkspaceSave();
    }

    /// <summary>
    /// Requires a visible workspace for a series, opened from the library that is now the desk's; a
    /// reference from another series is ignored.
    /// </summary>
    private async Task ShowSeriesChatAsync(LocalBibleEntry? reference = null)
    {
        if (!SeriesWorkspace.IsVisible || SeriesWorkspace.SeriesId is not Guid series ||
            desk.Library is not { } library || !ReferenceEquals(library, seriesWorkspaceLibrary)) return;
        if (reference is not null && reference.SeriesId != series) return;
        ToolsTabs.SelectedItem = ChatTab;
        // While an agent request runs, the chat is mounted only if it already works in this
        // series' scope; otherwise the user is told to wait. The tab has already switched in
        // either case.
        if (SelectionChat.IsRunning)
        {
            if (SelectionChat.Scope is { Kind: "series" } scope &&
                scope.LibraryId == library.Info.Id && scope.SeriesId == series)
            {
                SelectionChat.UseSeriesContext(true);
                SeriesWorkspace.MountChat(SelectionChat);
                SelectionChat.ShowCurrentContextCard();
            }
            else desk.SetNotice(L10n.M("An agent request is already running. Open its chat to stop it, or wait for it to finish."));
            return;
        }
        var Current = CaptureSupportingNavigation();
        // The version is read, not incremented, so a series opening that starts during the awaits
        // below cancels this mount.
        var version = seriesNavigation;
        if (!await CanLeaveSeriesWorkspaceAsync() ||
            !await CloseReportAsync() ||
            !Current() || series != SeriesWorkspace.SeriesId) return;
        SelectionChat.Configure(agentPreferences);
        await SelectionChat.AttachScopeAsync(library, new LocalAgentScope(library.Info.Id, series, "series"),
            null, true, true);
        if (!Current() || version != seriesNavigation || !SeriesWorkspace.IsVisible ||
            series != SeriesWorkspace.SeriesId) return;
        SelectionChat.UseSeriesContext(true);
        SeriesWorkspace.MountChat(SelectionChat);
        SelectionChat.ShowCurrentContextCard();
        desk.SetNotice("");
        // A reference adds its context and a default question before the composer gets focus.
        if (reference is not null)
        {
            SelectionChat.PrepareReferenceContext(reference);
            SelectionChat.PrepareQuestion(L10n.T("Discuss this reference."));
        }
        SelectionChat.FocusComposer();
        ScheduleWorkspaceSave();
    }

    private void RemountWritingChat()
    {
        SelectionChat.UseSeriesContext(false);
        // Nothing moves when the chat is already in its writing parent or that parent was never
        // found.
        if (writingChatParent is null || SelectionChat.Parent == writingChatParent) return;
        SeriesWorkspaceView.RemoveFromParent(SelectionChat);
        writingChatParent.Children.Add(SelectionChat);
        SelectionChat.ShowCurrentContextCard();
    }

    private async Task OpenSeriesReferenceTargetAsync(Guid seriesId, string area, Guid? entryId)
    {
        // For the timeline, the entry is handled by Continuity during the opening; for characters
        // and lore, it is selected afterwards.
        var result = await OpenSeriesWorkspaceCoreAsync(seriesId, area, entryId);
        if (result != BookIndexOpenResult.Opened || entryId is null) return;
        if (area != "timeline")
            await SeriesWorkspace.ReferenceIndex.SelectAreaAsync(
                area == "characters" ? BookIndexArea.Characters : BookIndexArea.Lore,
                entryId.Value);
    }

    /// <summary>
    /// New application windows are refused while shutdown is being prepared, after an update is
    /// prepared, or once closing.
    /// </summary>
    internal bool CanOpenApplicationWindows =>
        !preparingClose && !updatePrepared && !closing;

    private Task<bool> PrepareCloseAsync() => PrepareShutdownAsync(false);
    private Task<bool> PrepareUpdateRestartAsync() => PrepareShutdownAsync(true);

    private async Task<bool> PrepareShutdownAsync(bool forUpdate)
    {
        // Returns true at once when already closing, or when an update restart is requested after
        // one was prepared.
        if (closing || forUpdate && updatePrepared) return true;
        if (desk.Busy || preparingClose || continuityOperation is not null)
        {
            desk.SetNotice(L10n.M("Please wait for the current operation before closing."));
            return false;
        }
        preparingClose = true;
        // frozen starts true when an update was already prepared, because the window is then
        // already frozen and must be restored if this attempt fails.
        var frozen = updatePrepared;
        // Closing after a prepared update skips the leave checks and the cloud close, since those
        // ran during the update preparation.
        var completingUpdate = updatePrepared && !forUpdate;
        try
        {
            if (!completingUpdate)
            {
                if (!await CanLeaveBookToolsAsync()) return false;
                if (base.OwnedWindows.Any(window => window.IsVisible))
                {
                    desk.SetNotice(L10n.M("Close the other Belretor windows before restarting or quitting."));
                    return false;
                }
            }
            var prepared = false;
            FreezeForShutdown();
            frozen = true;
            // Any failed flush or cloud close returns from the work early and leaves prepared
            // false, so the close is refused.
            await RunAsync(async () =>
            {
                CaptureEdit();
                if (!await desk.FlushAsync()) return;
                if (!completingUpdate && !await PrepareCloudCloseAsync()) return;
                await SelectionChat.SettleForShutdownAsync();
                await SettleBookAnalysisAsync();
                // The desk is flushed again after the chat and analysis settle, and a failure here
                // also leaves prepared false.
                if (!await desk.FlushAsync()) return;
                RememberWorkspace();
                // An update only marks itself prepared and keeps the desk open; a real close
                // closes the desk, cancels both cloud tokens and sets closing.
                if (forUpdate)
                {
                    updatePrepared = true;
                }
                else
                {
                    await desk.CloseAsync();
                    cloudLifetime.Cancel();
                    cloudSession.Cancel();
                    closing = true;
                }
                prepared = true;
            }, true);
            // The timers stop only when preparation succeeded, so a refused close keeps autosave
            // running.
            if (prepared)
            {
                autosave.Stop();
                workspaceSave.Stop();
                cloudTimer.Stop();
            }
            return prepared;
        }
        finally
        {
            preparingClose = false;
            // The frozen window is restored unless it is closing or a prepared update is being
            // installed; for example, a failed flush during a normal close restores it.
            if (frozen && !closing &&
                (!updatePrepared || updates?.Installing != true)) RestoreAfterUpdatePreparation();
        }
    }
}
