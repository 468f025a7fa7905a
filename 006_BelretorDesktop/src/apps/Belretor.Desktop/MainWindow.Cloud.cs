/*
 * Handles the window's Cloud side: registration, account and storage checks, sign-out, syncing the
 * open library, the conflict banner and the footer status. Shared fields such as cloudCredentials,
 * cloudSession, cloudAlert, cloudChoices and cloudProtection carry state between these methods.
 * Async methods capture the current credentials and library before awaiting, then compare them
 * afterwards, so a sign-out or library switch in the meantime discards stale results. Network
 * calls use linked token sources tied to cloudLifetime and cloudSession, so cancelling either
 * stops them. Sync results flow through SetCloudProtection, which stores the conflict choices,
 * feeds ShowCloudChoice and repaints the footer through PaintCloudFooter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Belretor.Core.Cloud;
using Belretor.Desktop.Cloud;
using Belretor.Desktop.Diagnostics;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Localization;
using Belretor.Domain;

namespace Belretor.Desktop;

/// <summary>
/// The signed-in account and the Cloud copy of the library. Local library code owns the write and retry, so
/// the editor always saves locally first.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Serializes cloudEnabledLibraries to a temporary sibling file and moves it over
    /// enabled-libraries.json, so the real file is never left half written. IO and permission
    /// failures only show a protection message; the in-memory choice stays in effect for this run.
    /// </summary>
    private void SaveCloudChoices()
    {
        // Writers keep working locally even when this choice cannot be saved.
        try
        {
            Directory.CreateDirectory(CloudSettingsDirectory);
            var path = Path.Combine(CloudSettingsDirectory, "enabled-libraries.json");
            var next = path + ".tmp";
            File.WriteAllText(next, JsonSerializer.Serialize(cloudEnabledLibraries));
            // overwrite: true replaces the previous file; without it, Move throws IOException once
            // the file exists, and every save after the first would be reported as a failure.
            File.Move(next, path, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Passes no conflict list, so this message replaces the status text without offering
            // choices.
            Settings.CloudControls.SetProtection("Cloud preferences could not be saved. Your library remains on this computer.", null);
        }
    }

    /// <summary>
    /// Reconciles cloudAlert with the current credentials and library flag, then pushes the
    /// connection text to settings and repaints the footer. A caller's message overrides the
    /// default connection wording.
    /// </summary>
    private void RefreshCloudConnection(string? message = null)
    {
        // Credentials that are present again clear an old signed-out notice.
        if (cloudCredentials != null && cloudAlert == CloudDeskAlert.SignedOut)
        {
            cloudAlert = CloudDeskAlert.None;
        }

        // With the library not enabled, pending conflict choices and the healthy tip are dropped.
        // A SignedOut alert is kept here, because PaintCloudFooter still shows that alert when the
        // library is disabled.
        if (!CloudLibraryEnabled && cloudAlert != CloudDeskAlert.SignedOut)
        {
            cloudChoices = [];
            ShowCloudChoice(null);
            cloudAlert = CloudDeskAlert.None;
            cloudHealthyTip = null;
        }

        // The caller's message becomes the footer tooltip only in the signed-out state.
        if (cloudAlert == CloudDeskAlert.SignedOut && message != null)
        {
            cloudProtection = message;
        }

        // The default text picks one of four cases: connected, connected for this session only,
        // signed out with sync available, or Cloud not configured.
        Settings.CloudControls.SetConnection(cloudCredentials != null, message ??
            (cloudCredentials != null
                ? cloudSessionOnly
                    ? "Connected for this session. The system credential store is unavailable; sign in again next time."
                    : "This computer is connected to your Cloud account."
                : cloudLinks.SyncAvailable
                    ? "Sign in through your browser, then choose whether to sync this library."
                    : "Cloud is not configured on this installation. Local writing and backups remain available."),
            desk.HasLibrary, CloudLibraryEnabled);
        PaintCloudFooter();
    }

    /// <summary>
    /// Returns without doing anything when there is no API, a registration or sign-in is already
    /// running, or an account is already connected.
    /// </summary>
    private async Task RegisterCloudAsync(CloudRegistrationRequest request)
    {
        if (cloudApi == null || cloudRegistering || cloudSigningIn || cloudCredentials != null)
        {
            return;
        }

        cloudRegistering = true;
        Settings.CloudControls.SetAccountBusy(true);
        try
        {
            Settings.CloudControls.SetRegistrationResult(await cloudApi.RegisterAsync(request, cloudLifetime.Token));
        }
        catch (Exception error) when (error is HttpRequestException or CloudApiException or JsonException or InvalidDataException or OperationCanceledException)
        {
            // Every listed failure, including cancellation at shutdown, is shown as an
            // unsuccessful "unavailable" result rather than an exception.
            Settings.CloudControls.SetRegistrationResult(new CloudRegistrationResult(false, "unavailable"));
        }
        finally
        {
            // The finally block clears the busy state on every path, so the account controls
            // become usable again.
            cloudRegistering = false;
            Settings.CloudControls.SetAccountBusy(false);
        }
    }

    private async Task RefreshAndSyncCloudAsync()
    {
        // Check the account first, then sync the selected library.
        await RefreshCloudAccountAsync();
        await SyncCloudAsync();
    }

    /// <summary>
    /// Reloads the account status. cloudAccountBusy allows one refresh at a time, and a concurrent
    /// call returns immediately.
    /// </summary>
    private async Task RefreshCloudAccountAsync()
    {
        if (cloudApi == null || cloudCredentials == null || cloudAccountBusy)
        {
            return;
        }

        cloudAccountBusy = true;
        Settings.CloudControls.SetAccountRefreshing(true);
        // These credentials are compared after the await to detect a sign-out or re-sign-in during
        // the request.
        var credentials = cloudCredentials;
        // The linked source cancels when the app shuts down or when SignOutCloudAsync cancels and
        // replaces cloudSession.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cloudLifetime.Token, cloudSession.Token);
        try
        {
            var account = await cloudApi.AccountAsync(timeout.Token);
            // If a sign-out clears cloudCredentials while AccountAsync is running, the response is
            // dropped, so no account is shown for a disconnected computer.
            if (cloudCredentials != credentials || timeout.IsCancellationRequested)
            {
                // Sign-out wins over a slightly older account response.
                return;
            }
            cloudAccount = account;
            Settings.CloudControls.SetAccount(account, null);
            // Storage usage is loaded only for entitled accounts.
            if (account.Entitled)
            {
                // Storage usage loads separately and never holds up the account status.
                BeginCloudStorageLoad(credentials);
            }
        }
        catch (CloudApiException error) when (error.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // An Unauthorized response signs this computer out locally, but only if those
            // credentials are still the current ones.
            if (cloudCredentials != credentials)
            {
                return;
            }
            cloudCredentials = null;
            cloudAccount = null;
            cloudApi.SetCredentials(null);
            // Cancels a running sync, whose token source is stored in cloudTransfer.
            cloudTransfer?.Cancel();
            cloudAlert = CloudDeskAlert.SignedOut;
            RefreshCloudConnection("Sign in again to connect this computer to Cloud.");
        }
        catch (Exception error) when (error is HttpRequestException or CloudApiException or JsonException or InvalidDataException or OperationCanceledException)
        {
            // The local library and its pending change stay on this computer; we don't invent a readiness value.
            if (cloudCredentials == credentials && !timeout.IsCancellationRequested)
            {
                Settings.CloudControls.SetAccount(null, "Could not check your subscription. Try Refresh status when you are online.");
            }
        }
        finally
        {
            cloudAccountBusy = false;
            Settings.CloudControls.SetAccountRefreshing(false);
        }
    }

    /// <summary>
    /// Allows one storage load at a time. The load runs without being awaited;
    /// LoadCloudStorageAsync catches its listed failures itself.
    /// </summary>
    private void BeginCloudStorageLoad(CloudCredentials credentials)
    {
        if (cloudStorageBusy || cloudApi == null)
        {
            return;
        }

        // Each load gets a generation number. Before showing a result, the load checks that its
        // number still matches the field, so only the newest load can update the display.
        var generation = ++cloudStorageGeneration;
        cloudStorageBusy = true;
        _ = LoadCloudStorageAsync(credentials, generation);
    }

    private async Task LoadCloudStorageAsync(CloudCredentials credentials, int generation)
    {
        using var request = CancellationTokenSource.CreateLinkedTokenSource(cloudLifetime.Token, cloudSession.Token);
        var ct = request.Token;
        try
        {
            // The null-forgiving operator relies on the cloudApi check in BeginCloudStorageLoad.
            var usage = await cloudApi!.StorageAsync(ct);
            // The result is shown only if this is still the latest load, the same credentials are
            // signed in, the account is still entitled, and the request was not cancelled.
            if (generation == cloudStorageGeneration && cloudCredentials == credentials && cloudAccount?.Entitled == true && !ct.IsCancellationRequested)
            {
                // Usage is a secondary hint. Account status owns entitlement; this failure
                // never hides current history, imports, edits, or local backup.
                Settings.CloudControls.SetStorage(usage, null);
            }
        }
        catch (Exception error) when (error is HttpRequestException or CloudApiException
            or JsonException or InvalidDataException or OperationCanceledException or ObjectDisposedException)
        {
            if (generation == cloudStorageGeneration && cloudCredentials == credentials && cloudAccount?.Entitled == true && !request.IsCancellationRequested)
            {
                Settings.CloudControls.SetStorage(null, "Cloud storage usage could not be checked. Your library is still on this computer.");
            }
        }
        finally
        {
            // Clearing the flag in finally lets the next entitled account refresh start a new
            // load.
            cloudStorageBusy = false;
        }
    }

    /// <summary>
    /// Clears the in-memory credentials first, then cancels the session, writes the signed-out
    /// marker, attempts revocation and clears the stored credential. The final message reports
    /// which of these steps succeeded.
    /// </summary>
    private async Task SignOutCloudAsync()
    {
        if (cloudApi == null || cloudCredentials == null || cloudSigningOut)
        {
            return;
        }

        cloudSigningOut = true;
        Settings.CloudControls.SetAccountBusy(true);
        var credentials = cloudCredentials;
        cloudCredentials = null;
        cloudAccount = null;
        cloudApi.SetCredentials(null);
        // Cancel requests that still belong to the previous session.
        cloudSession.Cancel();
        cloudSession = new CancellationTokenSource();
        RefreshCloudConnection("Disconnecting this computer…");

        var suppressed = false;

        // Mark this computer as signed out before the network request, so a later start does not reuse the credential.
        try
        {
            // A failure to write the marker is not fatal; suppressed stays false and feeds into
            // the final message.
            SuppressStoredCloudCredential();
            suppressed = true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The message below tells the user what remains. This process no longer holds credentials.
        }

        // Revocation is best-effort and bounded, so local sign-out does not hang on a slow network.
        var revoked = false;
        try
        {
            // This 10-second timeout is not linked to cloudLifetime, so revocation is bounded even
            // during shutdown.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // The captured access token is passed explicitly, because the API's own credentials
            // were cleared above.
            await cloudApi.RevokeAsync(credentials.DeviceId, timeout.Token, credentials.AccessToken);
            revoked = true;
        }
        catch (Exception error) when (error is HttpRequestException or CloudApiException or TaskCanceledException)
        {
            // The outcome is reported in the connection message below.
        }

        // Writing null to the vault removes the stored credential; the returned flag records
        // whether that worked.
        var deleted = await cloudVault.WriteAsync(null, cloudLifetime.Token);
        cloudCredentials = null;
        cloudApi.SetCredentials(null);
        Settings.CloudControls.SetLibraries([]);
        Settings.CloudControls.SetProtection("Cloud sync is off on this computer. Your local library is kept.", null);
        cloudAlert = CloudDeskAlert.SignedOut;
        // Example: offline, with a writable disk. Revocation fails but suppressed is true, so the
        // middle message asks the writer to disconnect the computer in the browser. Only when
        // neither the marker nor the vault could be cleared does the last warning appear.
        RefreshCloudConnection(revoked
            ? "This computer is disconnected. Your local library is kept."
            : suppressed || deleted
                ? "Signed out on this computer. Cloud could not confirm revocation; disconnect it from your account in the browser when you are online."
                : "The credential store could not forget this computer. Disconnect it from your account in the browser before restarting Belretor.");
        cloudSigningOut = false;
        Settings.CloudControls.SetAccountBusy(false);
    }

    private void SuppressStoredCloudCredential()
    {
        // The marker file holds no secret; it only records that this computer signed out.
        Directory.CreateDirectory(CloudSettingsDirectory);
        // FileMode.Create truncates any existing marker. FileShare.Read lets other readers open
        // the file while it is being written.
        using var suppressed = new FileStream(
            SignedOutPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.Read);
        suppressed.Write("Signed out on this computer."u8);
        // Flushing to disk makes the marker durable before the revocation request starts.
        suppressed.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Skips the sync when another sync or a desk operation is running, the library is disabled, no
    /// one is signed in, or the library does not support Cloud sync. An account that has not been
    /// checked yet (null) does not block the sync; only a known unentitled account does.
    /// </summary>
    private async Task SyncCloudAsync(CancellationToken? token = null)
    {
        if (cloudBusy || desk.Busy || cloudAccount?.Entitled == false || !CloudLibraryEnabled || cloudCredentials == null || desk.Library is not ICloudSyncLibrary library || cloudSync == null)
        {
            return;
        }
        cloudBusy = true;

        // The library and session captured here are compared again after every await, so a library switch
        // or sign-out during sync never overwrites newer local work.
        var businessAtStart = desk.Library;
        var session = cloudCredentials!;
        // A caller's token replaces the lifetime token but is still linked to the session, so
        // sign-out still cancels the sync.
        using var syncTimeout = CancellationTokenSource.CreateLinkedTokenSource(token ?? cloudLifetime.Token, cloudSession.Token);
        // Publishing the source lets the Unauthorized handler in RefreshCloudAccountAsync cancel
        // this sync.
        cloudTransfer = syncTimeout;
        try
        {
            SetCloudProtection("Checking Cloud… Local saves stay available.", retainChoices: true);
            var outcome = await cloudSync.SyncAsync(
                session.AuthorId,
                businessAtStart.Info.Id,
                businessAtStart.Info.Title,
                library,
                async (records, expected, ct) =>
                {
                    // Returning null defers these records whenever the editor has unsaved or busy
                    // work, or the library, session or token has changed since the sync started.
                    if (desk.Busy || desk.Session?.IsDirty == true || !CloudLibraryEnabled || businessAtStart != desk.Library || cloudCredentials != session || syncTimeout.IsCancellationRequested)
                    {
                        // Deferring here keeps the local expected-version cursor unchanged; the next sync
                        // simply tries these records again.
                        return null;
                    }
                    CloudLocalApplyResult? applied = null;
                    await RunAsync(async () =>
                    {
                        applied = await library.ApplySyncRecordsAsync(records, expected, ct);
                        // Desk, bookshelf and continuity views are refreshed only when the records
                        // applied without conflicts.
                        if (applied.Conflicts.Count == 0)
                        {
                            await desk.RefreshAfterCloudAsync();
                            await RefreshBookshelfAsync();
                            await ReloadContinuityAsync();
                        }
                    }, true);
                    ShowSavedChapter();
                    return applied;
                },
                syncTimeout.Token,
                CloudAuthorChoice.Hold);
            // Any of these changes means the outcome belongs to an earlier library or session, so
            // it is not shown.
            if (!CloudLibraryEnabled || businessAtStart != desk.Library || cloudCredentials != session || syncTimeout.IsCancellationRequested)
            {
                return;
            }
            // Clearing the last reported failure means the same failure is reported again if it
            // recurs after a successful sync.
            reportedCloudFailure = null;
            // Status precedence: conflicts come first, then deferred records, then the backup
            // time, then the unconfirmed notice. Only the last two strings match
            // IsConfirmedBackupTip.
            SetCloudProtection(outcome.Conflicts.Count > 0
                ? "Cloud has changes from another computer. Choose the Cloud version or keep this computer's copy. Nothing is replaced until you choose."
                : outcome.Deferred
                    ? "Some changes are waiting to sync. Local writing stays available; Belretor will try again automatically."
                    : outcome.BackedUpAt is { } backedUp ? "Last Cloud backup: " + backedUp.ToLocalTime().ToString("g") : "No Cloud backup has been confirmed.",
                outcome.Conflicts,
                alert: outcome.Conflicts.Count > 0 ? CloudDeskAlert.Conflict : outcome.Deferred ? CloudDeskAlert.Deferred : CloudDeskAlert.None);
            if (outcome.Conflicts.Count == 0 && !outcome.Deferred)
            {
                ShowSavedChapter();
            }
        }
        catch (OperationCanceledException) when (cloudLifetime.IsCancellationRequested || syncTimeout.IsCancellationRequested)
        {
            // Shutdown, sign-out, or the caller cancelled the sync; local files are untouched.
        }
        catch (Exception error) when (error is HttpRequestException or CloudApiException or IOException or InvalidOperationException or TaskCanceledException or JsonException or InvalidDataException)
        {
            if (businessAtStart == desk.Library && cloudCredentials == session)
            {
                // Report each distinct failure once; status and retry stay visible in the app.
                var report = (session.DeviceId, businessAtStart.Info.Id, error.GetType(), (error as CloudApiException)?.StatusCode is { } code ? (int)code : (int?)null);
                if (reportedCloudFailure != report)
                {
                    DesktopSentry.Capture(error, DesktopOperation.CloudSync);
                    reportedCloudFailure = report;
                }
                // Server errors show their own message, and InvalidDataException gets localized
                // text. An InsufficientStorage status raises StorageFull instead of Failed.
                SetCloudProtection(error is CloudApiException
                    ? error.Message
                    : error is InvalidDataException
                        ? L10n.Error(error).ToString()
                        : "Cloud sync paused. Saved changes remain on this computer and will be checked again automatically.",
                    retainChoices: true,
                    alert: error is CloudApiException paused && paused.StatusCode == System.Net.HttpStatusCode.InsufficientStorage
                        ? CloudDeskAlert.StorageFull
                        : CloudDeskAlert.Failed);
            }
        }
        finally
        {
            // Clearing cloudTransfer and cloudBusy in finally lets the next Retry or automatic
            // sync run.
            cloudTransfer = null;
            cloudBusy = false;
        }
    }

    /// <summary>
    /// When retainChoices is true, the existing cloudChoices are kept and the conflicts argument is
    /// ignored. Otherwise the new conflicts replace them, or an empty list if none are given.
    /// </summary>
    private void SetCloudProtection(string status, IReadOnlyList<CloudConflict>? conflicts = null, bool retainChoices = false, CloudDeskAlert alert = CloudDeskAlert.None)
    {
        if (!retainChoices)
        {
            // Attach local titles so each conflict can be named.
            var names = desk.Books.Select(b => (b.Id, b.Title))
                .Concat(desk.Chapters.Select(c => (c.Id, c.Title)))
                .Concat(desk.BibleEntries.Select(e => (e.Id, e.Title)))
                .GroupBy(x => x.Id)
                .ToDictionary(g => g.Key, g => g.First().Title);
            cloudChoices = conflicts?.Select(c => c with { SourceNames = names }).ToArray() ?? [];
        }
        // The alert is adjusted according to whether any unresolved choices remain.
        alert = CloudDeskStatus.WithUnresolvedChoices(alert, cloudChoices.Count > 0);
        cloudProtection = status;
        cloudAlert = alert;
        // Only a confirmed backup status becomes the healthy save tip.
        if (alert == CloudDeskAlert.None && CloudLibraryEnabled && IsConfirmedBackupTip(status))
        {
            cloudHealthyTip = status;
        }
        Settings.CloudControls.SetProtection(status, cloudChoices);
        ShowCloudChoice(cloudChoices);
        PaintCloudFooter();
    }

    private void PaintCloudFooter()
    {
        // Returns early while the footer controls do not exist yet.
        if (CloudFooter == null || SaveStatus == null)
        {
            return;
        }
        // A SignedOut alert is shown even when the library is disabled; every other alert needs
        // the library to be enabled.
        var show = CloudDeskStatus.Shows(cloudAlert) &&
            (CloudLibraryEnabled || cloudAlert == CloudDeskAlert.SignedOut);
        CloudFooter.Text = show ? CloudDeskStatus.Compact(cloudAlert) : "";
        CloudFooter.IsVisible = show;
        CloudAlert.IsVisible = show;
        ToolTip.SetTip(CloudFooter, show ? cloudProtection : null);
        CloudFooterRetry.Content = L10n.T("Retry");
        CloudFooterRetry.IsVisible = show && CloudDeskStatus.CanRetry(cloudAlert);
        CloudFooterDetails.Content = L10n.T("See Cloud details");
        CloudFooterDetails.IsVisible = show && CloudDeskStatus.CanOpenDetails(cloudAlert);
        // The save tip shows the last backup only while no Cloud alert needs the writer's attention.
        ToolTip.SetTip(SaveStatus, cloudAlert == CloudDeskAlert.None && CloudLibraryEnabled ? cloudHealthyTip : null);
    }

    /// <summary>
    /// Matches the exact wording produced by SyncCloudAsync, so changing those strings there stops
    /// the healthy save tip from appearing.
    /// </summary>
    private static bool IsConfirmedBackupTip(string status) =>
        status.StartsWith("Last Cloud backup:", StringComparison.Ordinal) ||
        status == "No Cloud backup has been confirmed.";

    /// <summary>
    /// An async void event handler; SyncCloudAsync catches its listed failures itself.
    /// </summary>
    private async void CloudFooterRetry_Click(object? sender, RoutedEventArgs e)
    {
        await SyncCloudAsync();
    }

    private void CloudFooterDetails_Click(object? sender, RoutedEventArgs e)
    {
        OpenSettings();
        Settings.ShowCloud();
    }

    private void ShowCloudChoice(IReadOnlyList<CloudConflict>? conflicts)
    {
        var choices = conflicts ?? [];
        // The first visible decision belongs to what is in front of the writer. Keep the rest discoverable
        // in the same banner, but never hide one unresolved record by overwriting it with another.
        var open = desk.Session?.Current is { } chapter ? "chapter/" + chapter.Id : null;
        // Example: choices for chapter/7 and book/2 while chapter 7 is open. The banner shows
        // chapter/7; otherwise it falls back to the first choice.
        cloudChoice = choices.FirstOrDefault(conflict => conflict.Key == open) ?? choices.FirstOrDefault();
        CloudChoiceBanner.IsVisible = cloudChoice != null && CloudLibraryEnabled;
        if (cloudChoice is not { } choice)
        {
            return;
        }
        // Only whether a local or remote version is missing changes the wording; the previews stay excerpts.
        var title = choice.Label;
        // True when there is no local copy and the remote copy is not deleted. This case changes
        // both the wording and the button labels.
        var addedOnThisComputer = choice is { Local: null, Remote.Deleted: false };
        var explanation = addedOnThisComputer
            ? $"Another computer added \"{title}\". It is not on this computer yet."
            : choice.LocalUnchanged
                ? choice.Remote?.Deleted ?? false
                    ? $"Cloud removed \"{title}\" from another computer. This computer still has it."
                    : $"Another computer changed \"{title}\". This computer still has your saved copy."
                : $"\"{title}\" changed on both computers. Both copies are kept until you choose.";
        if (choices.Count > 1)
        {
            // Example: three choices add " 2 other changes also need a choice."; two choices use
            // the singular form.
            explanation += $" {choices.Count - 1}{(choices.Count == 2 ? " other change also needs a choice." : " other changes also need a choice.")}";
        }
        CloudChoiceText.Text = explanation;
        CloudChoiceLocal.Text = "This computer: " + (choice.Local == null ? "(not on this computer)" : CloudConflict.Excerpt(choice.LocalPreview));
        CloudChoiceRemote.Text = "Cloud: " + CloudConflict.Excerpt(choice.RemotePreview);
        UseCloudChoiceButton.Content = addedOnThisComputer ? "Add the Cloud chapter" : "Use Cloud version";
        KeepLocalChoiceButton.Content = addedOnThisComputer ? "Remove from Cloud" : "Keep this computer's version";
    }

    private void DismissNotice_Click(object? sender, RoutedEventArgs e) => desk.SetNotice((LocalizedText)"");

    private async void UseCloudChoice_Click(object? sender, RoutedEventArgs e)
    {
        if (cloudChoice is { } choice)
        {
            await ResolveCloudAsync(choice, keepLocal: false);
        }
    }

    private async void KeepLocalChoice_Click(object? sender, RoutedEventArgs e)
    {
        if (cloudChoice is { } choice)
        {
            await ResolveCloudAsync(choice, keepLocal: true);
        }
    }

    private void ShowSavedChapter()
    {
        // Returns when there is no session, the session has unsaved edits, or it is saving or in
        // conflict, so applied Cloud changes never overwrite typing in progress.
        if (desk.Session is not { IsDirty: false } or { State: ManuscriptState.Saving or ManuscriptState.Conflict })
        {
            return;
        }
        var saved = desk.Session!;
        // The editor is reloaded only when its title or body differs from the saved session;
        // otherwise only the chapter roll is synchronized.
        if ((ChapterTitle.Text ?? "") != saved.Title || (Editor.Text ?? "") != saved.Body)
        {
            UpdateEditor();
        }
        else
        {
            SyncRollWithChapters();
        }
    }

    /// <summary>
    /// Runs a Cloud request only while signed in. Cancellation caused by shutdown or sign-out is
    /// ignored, and other listed failures become a protection message in settings.
    /// </summary>
    private async Task CloudActionAsync(Func<Task> action)
    {
        if (cloudApi == null || cloudCredentials == null)
        {
            return;
        }
        try
        {
            await action();
        }
        catch (OperationCanceledException) when (cloudLifetime.IsCancellationRequested || cloudSession.IsCancellationRequested || cloudCredentials == null)
        {
            // Sign-out, app shutdown, or stale session changed the task's purpose, not the local saved file.
        }
        catch (Exception error) when (error is HttpRequestException or CloudApiException or JsonException or InvalidDataException or TaskCanceledException)
        {
            Settings.CloudControls.SetProtection(error is CloudApiException cloudError ? cloudError.Message : "Cloud could not complete that request. Try again when you are online.", null);
        }
    }

    /// <summary>
    /// The library list is shown only if the same credentials are still signed in and the request
    /// was not cancelled.
    /// </summary>
    private Task FetchCloudLibrariesAsync() => CloudActionAsync(async () =>
    {
        var credentials = cloudCredentials;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cloudLifetime.Token, cloudSession.Token);
        var libraries = await cloudApi!.LibrariesAsync(timeout.Token);
        if (credentials == cloudCredentials && !timeout.IsCancellationRequested)
        {
            Settings.CloudControls.SetLibraries(libraries);
        }
    });

}
