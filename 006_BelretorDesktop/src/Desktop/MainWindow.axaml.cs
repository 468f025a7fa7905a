/*
 * Connects the main window's Cloud actions and continuity tools to the desk, the Cloud API and the
 * Continuity and Pulse views. Cloud actions capture the current credentials and a token linked to
 * the window and session lifetimes, then recheck both after each await, so that a sign-out, a
 * cancelled session or a changed selection drops stale results. Restores and conflict decisions
 * run under `RunAsync` and set `cloudBusy`, and closing the window waits for that flag before a
 * final sync. The continuity half subscribes view events in the two `Initialise…` methods and
 * forwards analysis requests, retries and stops to `RunContinuityAnalysisAsync` and
 * `continuityOperation`.
 */
using System.IO;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Belretor.Desktop.Cloud;
using Belretor.Desktop.Localization;
using Belretor.Desktop.ViewModels;
using Belretor.Desktop.Views;
using Belretor.Core.Cloud;
using Belretor.Core.Library;
using Belretor.Persistence.Sqlite;
using Avalonia.Threading;
using System.Net.Http;
using System.Threading;

namespace Belretor.Desktop;

public partial class MainWindow : Window
{
    private async Task FetchCloudSnapshotsAsync(Belretor.Core.Cloud.CloudLibraryInfo library) =>
        await CloudActionAsync(async () =>
        {
            // Set before the request so that a later click on another library makes this response
            // stale in the check below.
            selectedCloudLibrary = library.Id;
            var credentials = cloudCredentials;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
                cloudLifetime.Token, cloudSession!.Token);
            var snapshots = await cloudApi!.SnapshotsAsync(library.Id, timeout.Token);
            // Snapshots are shown only if the author, the session and the selection all stayed the
            // same during the request, so a slow reply for an earlier library can't overwrite a
            // newer list.
            if (credentials == cloudCredentials && !timeout.IsCancellationRequested &&
                selectedCloudLibrary == library.Id)
                Settings.CloudControls.SetSnapshots(snapshots);
        });

    private async Task<bool> PrepareCloudCloseAsync()
    {
        // The timer stops first so that no periodic sync starts while the closing sync runs. It
        // restarts only if the user chooses to stay.
        cloudTimer.Stop();
        // Quitting is allowed at once when Cloud is off, the account isn't entitled, nobody is
        // signed in or the open library can't sync.
        if (!CloudLibraryEnabled || cloudAccount is { Entitled: false } ||
            cloudCredentials is null || cloudSync is null ||
            desk.Library is not Belretor.Core.Cloud.ICloudSyncLibrary library)
            return true;
        // One 5-second budget covers both the wait for a running Cloud action and the final sync.
        // A timeout lands in the catch and leads to the pending-changes prompt.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            // Polls every 25 ms until the running Cloud action clears `cloudBusy`.
            while (cloudBusy)
                await Task.Delay(25, timeout.Token);
            // The apply callback always returns null and the author choice is `Hold`. The sync
            // therefore only pushes local work and never applies remote changes to a window that
            // is closing.
            var result = await cloudSync.SyncAsync(cloudCredentials.AuthorId,
                desk.Library.Info.Id, desk.Library.Info.Title, library,
                (_, _, _) => Task.FromResult<CloudLocalApplyResult?>(null), timeout.Token,
                CloudAuthorChoice.Hold);
            // Only a finished sync with no conflicts closes without asking. A deferred result, a
            // conflict or any listed exception falls through to the confirmation.
            if (!result.Deferred && result.Conflicts.Count == 0) return true;
        }
        catch (Exception exception) when (
            exception is OperationCanceledException or HttpRequestException or
            CloudApiException or IOException or InvalidOperationException or
            InvalidDataException) { }
        var leave = await DeskDialogs.ConfirmAsync(this,
            "Cloud changes are still pending",
            "Your saved writing is on this computer. Some changes have not finished syncing. Keep Belretor open to try again, or quit with those changes remaining local.",
            "Quit with changes on this computer");
        if (!leave) cloudTimer.Start();
        return leave;
    }

    private async Task RestoreCloudAsync(CloudLibraryInfo library, CloudSnapshotInfo snapshot) =>
        await CloudActionAsync(async () =>
        {
            // Refuses while the desk or Cloud is busy, and stops if unsaved writing can't be
            // flushed before the picker opens.
            if (desk.Busy || cloudBusy || !await desk.FlushAsync()) return;
            var chosen = await TopLevel.GetTopLevel(this)!.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Choose where to create the recovered library folder",
                AllowMultiple = false
            });
            // A cancelled picker, or a folder with no local path, ends the restore without
            // contacting Cloud.
            if (chosen.Count == 0 || chosen[0].TryGetLocalPath() is not { } parent) return;
            var credentials = cloudCredentials;
            using var restoreTimeout = CancellationTokenSource.CreateLinkedTokenSource(
                cloudLifetime.Token, cloudSession!.Token);
            var state = await cloudApi!.SnapshotAsync(library.Id, snapshot.Id, restoreTimeout.Token);
            // The current Cloud state is read alongside the snapshot so that `PrepareRestore` can
            // build the recovered library against it. A missing library raises
            // `InvalidDataException`.
            var currentState = await cloudApi.ReadAsync(library.Id, restoreTimeout.Token) ??
                throw new InvalidDataException("The Cloud library is unavailable.");
            if (cloudCredentials != credentials || restoreTimeout.IsCancellationRequested) return;
            var recovered = CloudSyncCoordinator.PrepareRestore(state, currentState);
            // The timestamp plus the first 6 hex digits of a new GUID keep repeated restores
            // within the same second from picking the same folder, e.g. "Belretor recovered
            // 20240101-120000-3f9a1c".
            var destination = Path.Combine(parent, "Belretor recovered " +
                DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6]);
            await RunAsync(async () =>
            {
                // Checked again inside `RunAsync` because signing out or cancelling could happen
                // while it waits to start.
                if (cloudCredentials != credentials || restoreTimeout.IsCancellationRequested)
                    return;
                // The restored library is opened only to write it to disk and is disposed right
                // away. It is reopened through the desk below.
                await using (var opened = await LocalLibrary.RestoreCloudAsync(
                    destination, recovered, restoreTimeout.Token)) { }
                // The local replica is seeded only when the recovered copy keeps the snapshot's
                // library ID.
                if (recovered.LibraryId == state.LibraryId)
                    await cloudSync!.SeedReplicaAsync(credentials.AuthorId, recovered,
                        destination, restoreTimeout.Token);
                // Removing the "author:library" key (both GUIDs in "N" format) and saving the
                // choices turns sync off for the recovered library, which the protection message
                // then reports.
                cloudEnabledLibraries.Remove(credentials.AuthorId.ToString("N") + ":" +
                    recovered.LibraryId.ToString("N"));
                SaveCloudChoices();
                if (await desk.OpenLibraryAsync(destination, false))
                    await LibraryOpenedAsync();
                Settings.CloudControls.SetProtection(
                    "Recovery complete. Cloud sync is off for this copy. Review it before enabling sync.", null);
            });
        });

    private async Task ResolveCloudAsync(CloudConflict conflict, bool keepLocal)
    {
        // `cloudBusy` is checked before it is set, so only one Cloud decision or action runs at a
        // time.
        if (cloudBusy || desk.Busy || cloudCredentials is null ||
            cloudSync is null || desk.Library is not ICloudSyncLibrary library) return;
        cloudBusy = true;
        var syncAfter = false;
        try
        {
            // Conflict keys for chapters have the form "chapter/" followed by the chapter ID. This
            // is how the open chapter is matched.
            var openChapter = desk.Session?.Current is { } open &&
                conflict.Key == "chapter/" + open.Id;
            if (!keepLocal && openChapter && desk.Session!.IsDirty)
            {
                if (!await DeskDialogs.ConfirmAsync(this,
                    "Use the Cloud chapter?",
                    "This computer has unsaved changes in this chapter. Using the Cloud version discards those unsaved changes.",
                    "Use Cloud version")) return;
                // Discards the unsaved edits, then takes the conflict again from `cloudChoices` by
                // key, because the stored entry may have changed during the reload. If the key is
                // gone, the old conflict is kept.
                await desk.Session.ReloadAsync();
                UpdateEditor();
                conflict = cloudChoices?.FirstOrDefault(choice => choice.Key == conflict.Key) ?? conflict;
            }
            else if (!await desk.FlushAsync()) return;
            // Keeping the local copy of the open chapter uses the record just read from the
            // library, so the flushed text is what gets sent rather than the record captured when
            // the conflict was listed.
            if (keepLocal && openChapter && desk.Library is ICloudSyncLibrary refresh)
            {
                var local = await refresh.ReadSyncRecordsAsync();
                conflict = conflict with { Local = local.FirstOrDefault(record => record.Key == conflict.Key) };
            }
            // The dialogs and flushes above await the user, so the desk, sign-in and library are
            // checked again. From here on, the library and credentials are pinned for this
            // decision.
            if (desk.Busy || cloudCredentials is null || cloudSync is null ||
                desk.Library is not ICloudSyncLibrary syncLibrary) return;
            library = syncLibrary;
            var credentials = cloudCredentials;
            var currentLibrary = desk.Library;
            using var decisionTimeout = CancellationTokenSource.CreateLinkedTokenSource(
                cloudLifetime.Token, cloudSession!.Token);
            var swept = keepLocal ? conflict.Local : conflict.Remote;
            // Keeping "local" when this computer has no copy and Cloud still has one deletes the
            // chapter remotely, so it needs its own confirmation.
            if (keepLocal && conflict.Local is null && conflict.Remote is { Deleted: false })
            {
                if (!await DeskDialogs.ConfirmAsync(this,
                    "Remove this chapter from Cloud?",
                    "This chapter is not on this computer. Removing it deletes it from Cloud, so your other computers lose it too.",
                    "Remove from Cloud"))
                    return;
            }
            else if ((swept is null || swept.Deleted) && !await DeskDialogs.ConfirmAsync(this,
                "Use the deleted version?",
                "Linked revisions, Saved passages and conversations are removed together. Recovery copies are kept in the local library.",
                "Use deleted version")) return;
            // `attempted` marks that `ResolveAsync` was reached, and `applied` marks that it
            // returned. The follow-up sync depends on the first, and pruning the conflict list on
            // the second.
            var attempted = false;
            var applied = false;
            await RunAsync(async () =>
            {
                // Skipped if the user signed out or another library was opened while `RunAsync`
                // was pending.
                if (cloudCredentials != credentials || !ReferenceEquals(currentLibrary, desk.Library))
                    return;
                attempted = true;
                await cloudSync!.ResolveAsync(credentials.AuthorId, currentLibrary.Info.Id,
                    currentLibrary.Info.Title, library, conflict, keepLocal,
                    decisionTimeout.Token);
                applied = true;
                // The decision is already saved here. Only the refresh of the desk, bookshelf,
                // continuity views and editor is skipped when the context changed.
                if (cloudCredentials != credentials || decisionTimeout.IsCancellationRequested ||
                    !ReferenceEquals(currentLibrary, desk.Library)) return;
                await desk.RefreshAfterCloudAsync();
                await RefreshBookshelfAsync();
                await ReloadContinuityAsync();
                ShowSavedChapter();
            });
            if (applied)
            {
                // The resolved key is removed from the pending list. An empty list switches the
                // banner to the "syncing the remaining changes" message.
                cloudChoices = cloudChoices!.Where(choice => choice.Key != conflict.Key).ToArray();
                SetCloudProtection(cloudChoices.Count == 0
                    ? "Conflict decision saved. Syncing the remaining changes…"
                    : "Cloud has changes from another computer. Choose the Cloud version or keep this computer's copy. Nothing is replaced until you choose.",
                    cloudChoices, false, CloudDeskAlert.None);
            }
            syncAfter = attempted;
        }
        finally { cloudBusy = false; }
        // `cloudBusy` is cleared in the finally block before this call, and the sync runs only if
        // the decision was attempted.
        if (syncAfter) await SyncCloudAsync();
    }

    /// <summary>
    /// The first set flag wins: series, then book tools, then a continuity surface, then bookshelf
    /// or writing. For example, surface "pulse" gives "Back · Pulse", and any other surface takes
    /// its name from `Continuity.Area`, falling back to "Characters".
    /// </summary>
    private string SettingsReturnLabel =>
        settingsFromSeries ? L10n.T("Back") + " · " + SeriesWorkspace.Title :
        settingsFromBookTools ? L10n.T("Back") + " · " + L10n.T("Book tools") :
        settingsContinuitySurface is { } surface
            ? L10n.T("Back") + " · " + L10n.T(surface is "pulse" ? "Pulse" :
                Continuity.Area is "timeline" ? "Timeline" :
                Continuity.Area is "lore" ? "Lore" : "Characters")
        : L10n.T(settingsFromBookshelf ? "Back to bookshelf" : "Back to writing");

    /// <summary>
    /// Raised from view events and handled in `InitialiseContinuityExecution`, which runs the
    /// analyses.
    /// </summary>
    public event Action<Guid, IReadOnlyList<Guid>>? TimelineAnalysisRequested;
    public event Action<LocalBook>? PulseAnalysisRequested;
    public event Action? ContinuityStopRequested;

    /// <summary>
    /// Subscribes bookshelf, Continuity and Pulse events to navigation and tool actions. Repeated
    /// calls would add duplicate handlers.
    /// </summary>
    private void InitialiseContinuity()
    {
        Bookshelf.ContinuityRequested += async (series, area) => await OpenSeriesWorkspaceAsync(series, area);
        Bookshelf.PulseRequested += async book => await OpenPulseAsync(book);
        Continuity.BookshelfRequested += async () =>
            await RunAsync(async () =>
            {
                await RefreshBookshelfAsync();
                ShowBookshelf();
            });
        Continuity.WritingRequested += ShowDesk;
        // The library and series are captured before the await. The predicate lets the opener
        // reject a result if either changed, and the report window captured beforehand is closed
        // only after the source opened.
        Continuity.OpenKnowledgeSource = async (bookId, evidence) =>
        {
            // Kept the same as the `Pulse.OpenExactSource` handler below: only a book of the
            // current series counts as a valid source.
            var owner = desk.Library;
            var series = Continuity.SeriesId;
            if (owner is null)
                return false;
            var book = (await owner.ListBooksAsync()).FirstOrDefault(item =>
                item.Id == bookId && item.SeriesId == series);
            var modal = reportWindow;
            if (book is null ||
                !await OpenExactContinuitySourceAsync(book, evidence, () =>
                    ReferenceEquals(desk.Library, owner) && Continuity.SeriesId == series))
                return false;
            if (modal is not null) await modal.RequestCloseAsync();
            FocusManuscript();
            return true;
        };
        Pulse.OpenExactSource = async (bookId, evidence) =>
        {
            var owner = desk.Library;
            var series = Continuity.SeriesId;
            if (owner is null)
                return false;
            var book = (await owner.ListBooksAsync()).FirstOrDefault(item =>
                item.Id == bookId && item.SeriesId == series);
            var modal = reportWindow;
            if (book is null ||
                !await OpenExactContinuitySourceAsync(book, evidence, () =>
                    ReferenceEquals(desk.Library, owner) && Continuity.SeriesId == series))
                return false;
            if (modal is not null) await modal.RequestCloseAsync();
            FocusManuscript();
            return true;
        };
        Pulse.BookshelfRequested += async () =>
            await RunAsync(async () =>
            {
                await RefreshBookshelfAsync();
                ShowBookshelf();
            });
        Pulse.WritingRequested += ShowDesk;
        Continuity.AgentSetupRequested += OpenContinuityAgentSettings;
        // Pulse actions close the report first and continue only if the close succeeds.
        Pulse.AgentSetupRequested += async () =>
        {
            if (await CloseReportAsync()) OpenContinuityAgentSettings();
        };
        Continuity.SourceRequested += async (book, chapter) => await OpenContinuitySourceAsync(book, chapter);
        Pulse.SourceRequested += async (book, chapter) =>
        {
            if (await CloseReportAsync()) await OpenContinuitySourceAsync(book, chapter, toolPrepared: true);
        };
        Pulse.SourcePositionRequested += async (book, chapter, offset) =>
        {
            if (await CloseReportAsync()) await OpenContinuitySourceAsync(book, chapter, offset, true);
        };
        Continuity.Saved += async () => await desk.RefreshReferencesAsync();
        Continuity.TimelineAnalysisRequested += (series, books) => TimelineAnalysisRequested?.Invoke(series, books);
        Pulse.PulseAnalysisRequested += book => PulseAnalysisRequested?.Invoke(book);
        Continuity.StopRequested += () => ContinuityStopRequested?.Invoke();
        Pulse.StopRequested += () => ContinuityStopRequested?.Invoke();
    }

    public void SetContinuityAgentAvailable(bool available)
    {
        Continuity.SetAgentAvailable(available);
        Pulse.SetAgentAvailable(available);
    }

    /// <summary>
    /// Both views reload at the same time. The returned task finishes when both have finished.
    /// </summary>
    public Task ReloadContinuityAsync() =>
        Task.WhenAll(Continuity.ReloadAsync(), Pulse.ReloadAsync());

    private void OpenContinuityAgentSettings()
    {
        OpenSettings();
        Settings.ShowAgents();
    }

    private async Task OpenContinuityAsync(Guid? requestedSeries, string area, Guid? entryId = null, bool guard = true, LocalBook? selectedBook = null)
    {
        // While the series workspace is visible, requests go to it, using the requested series or
        // else the workspace's own series.
        if (SeriesWorkspace.IsVisible &&
            (requestedSeries ?? SeriesWorkspace.SeriesId) is { } series)
        {
            await OpenSeriesReferenceTargetAsync(series, area, entryId);
            return;
        }
        // Characters and lore open in the book index, and every other area opens in the Continuity
        // view.
        if (area is "characters" or "lore")
        {
            await RouteBookIndexAsync(requestedSeries, area == "characters"
                ? BookIndexArea.Characters : BookIndexArea.Lore, entryId);
            return;
        }
        await OpenContinuity(requestedSeries, area, entryId);
    }

    private async Task OpenPulseAsync(LocalBook book, bool guard = true)
    {
        // With `guard` set, the user must first agree to leave book tools. Pulse then opens as a
        // report link with no chapter.
        if (desk.Library is null || desk.Busy || (guard && !await CanLeaveBookToolsAsync())) return;
        await OpenRequestedReportAsync(new LocalAgentReportLink("pulse", book.Id, null));
    }

    private void ShowContinuitySurface(bool pulse) => ShowDesk();

    public void ConfigureContinuityAnalysisAdapter(Belretor.Desktop.Agents.IContinuityAnalysisAdapter adapter)
    {
        // The provider can't change while `continuityOperation` is set, so a running analysis
        // keeps the adapter it started with.
        if (continuityOperation is not null)
            throw new InvalidOperationException("Stop the current analysis before changing its provider.");
        continuityAdapter = adapter;
        SetContinuityAgentAvailable(adapter.Available);
    }

    private void InitialiseContinuityExecution()
    {
        // Timeline runs cover a series and its books. Pulse runs cover one book in its series.
        // Retries also pass the earlier run ID.
        TimelineAnalysisRequested += async (series, books) =>
            await RunContinuityAnalysisAsync(series, books, false);
        PulseAnalysisRequested += async book =>
            await RunContinuityAnalysisAsync(book.SeriesId, [book.Id], true);
        Pulse.AnalysisRetryRequested += async (book, runId) =>
            await RunContinuityAnalysisAsync(book.SeriesId, [book.Id], true, runId);
        Continuity.TimelineRetryRequested += async (series, books, runId) =>
            await RunContinuityAnalysisAsync(series, books, false, runId);
        ContinuityStopRequested += () => continuityOperation?.Cancel();
        Continuity.AgentRequestRequested += async (series, area, question) =>
            await AskContinuityAgentAsync(series, area, question);
        // The agent connection is refreshed whenever Continuity or Pulse becomes visible, and when
        // Settings hides while either one is showing.
        Continuity.PropertyChanged += async (_, e) =>
        {
            if (e.Property == IsVisibleProperty && Continuity.IsVisible)
                await RefreshContinuityConnectionAsync();
        };
        Pulse.PropertyChanged += async (_, e) =>
        {
            if (e.Property == IsVisibleProperty && Pulse.IsVisible)
                await RefreshContinuityConnectionAsync();
        };
        Settings.PropertyChanged += async (_, e) =>
        {
            if (e.Property == IsVisibleProperty && !Settings.IsVisible &&
                (Continuity.IsVisible || Pulse.IsVisible))
                await RefreshContinuityConnectionAsync();
        };
        // On any desk property change, if the library differs from the one the status or request
        // belongs to, the status text is cleared or the running analysis is cancelled and its
        // progress reset.
        desk.PropertyChanged += (_, _) =>
        {
            if (continuityStatusLibrary is not null && !ReferenceEquals(continuityStatusLibrary, desk.Library))
            {
                continuityStatusLibrary = null;
                continuityStatusText = "";
            }
            if (continuityRequestLibrary is not null && !ReferenceEquals(continuityRequestLibrary, desk.Library))
            {
                continuityOperation?.Cancel();
                SetContinuityProgress("", false);
            }
        };
        // Closing cancels the running analysis. Closed also cancels `continuityLifetime`, ending
        // any work tied to the window.
        Closing += (_, _) =>
        {
            continuityOperation?.Cancel();
        };
        Closed += (_, _) =>
        {
            continuityLifetime.Cancel();
            continuityOperation?.Cancel();
        };
    }
}
