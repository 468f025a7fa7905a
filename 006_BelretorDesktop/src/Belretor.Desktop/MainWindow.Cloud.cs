/*
 * Connects the window to the cloud service. It routes the settings cloud view's events to the
 * sign-in, registration, sync, restore and conflict handlers. When the links report sync as
 * available, it also builds the HTTP client, API, sync engine and credential vault, and loads the
 * per-library sync choices. Credentials are read once the window opens. After that, a timer and
 * window activation keep triggering refresh and sync until closing cancels the work.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Belretor.Contract;
using Belretor.Core.Cloud;
using Belretor.Core.Library;
using Belretor.Desktop.Cloud;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Views;
using Belretor.Domain;
using Belretor.Persistence.Sqlite;
using Microsoft.ML.Tokenizers;

namespace Belretor.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// A marker file for each API host; while it exists, the vault is not read when the window
    /// opens.
    /// </summary>
    private string SignedOutPath =>
        Path.Combine(CloudSettingsDirectory, "signed-out-" + cloudLinks.Api?.Host);

    /// <summary>
    /// Format "N" gives 32 hex digits with no hyphens, so a key is the author id and library id
    /// joined by a colon; it is null when signed out or when no library is open.
    /// </summary>
    private string? CloudLibraryKey =>
        cloudCredentials is not null && desk.Library is not null
            ? cloudCredentials.AuthorId.ToString("N") + ":" + desk.Library.Info.Id.ToString("N")
            : null;

    private bool CloudLibraryEnabled => CloudLibraryKey is { } key && cloudEnabledLibraries.Contains(key);

    private void InitialiseCloud(CloudServiceLinks links)
    {
        cloudLinks = links;
        var cloudView = Settings.CloudControls;
        cloudView.SignInRequested += async () => await SignInCloudAsync();
        cloudView.SignOutRequested += async () => await SignOutCloudAsync();
        cloudView.RegistrationRequested += async request => await RegisterCloudAsync(request);
        cloudView.AccountRefreshRequested += async () => await RefreshCloudAccountAsync();
        cloudView.SyncRequested += async () => await SyncCloudAsync();
        cloudView.SyncEnabledChanged += enabled =>
        {
            if (CloudLibraryKey is not { } key) return;
            // Turning sync off also cancels any transfer in flight for the current session.
            if (enabled) cloudEnabledLibraries.Add(key); else { cloudEnabledLibraries.Remove(key); cloudTransfer?.Cancel(); }
            SaveCloudChoices(); RefreshCloudConnection(null);
            // A sync is started without awaiting it, and only when sync is turned on.
            if (enabled) _ = SyncCloudAsync();
        };
        cloudView.LibrariesRequested += async () => await FetchCloudLibrariesAsync();
        cloudView.SnapshotsRequested += async library => await FetchCloudSnapshotsAsync(library);
        cloudView.RestoreRequested += async (library, snapshot) => await RestoreCloudAsync(library, snapshot);
        cloudView.ResolveRequested += async (conflict, keepLocal) => await ResolveCloudAsync(conflict, keepLocal);
        if (links.SyncAvailable)
        {
            // Redirects and cookies are disabled, and any request taking longer than 45 seconds
            // fails.
            cloudHttp = new(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false,
                AutomaticDecompression = DecompressionMethods.GZip })
            { BaseAddress = links.Api, Timeout = TimeSpan.FromSeconds(45) };
            cloudApi = new(cloudHttp);
            cloudSync = new(cloudApi, Path.Combine(CloudSettingsDirectory, "checkpoints"));
            cloudVault = new CloudCredentialVault("com.belretor.cloud." + links.Api.Host);
            try
            {
                var enabled = Path.Combine(CloudSettingsDirectory, "enabled-libraries.json");
                // A null result is treated as an empty list; read or parse failures keep the set
                // as it is and show a warning.
                if (File.Exists(enabled)) foreach (var key in JsonSerializer.Deserialize<List<string>>(File.ReadAllText(enabled)) ?? []) cloudEnabledLibraries.Add(key);
            }
            catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
            { cloudView.SetProtection("Cloud preferences could not be read. Enable sync for this library again; your work stays local.", null); }
            Opened += async (_, _) =>
            {
                // With the signed-out marker present, the API gets null credentials.
                cloudCredentials = File.Exists(SignedOutPath) ? null :
                    await cloudVault!.ReadAsync(cloudLifetime.Token);
                cloudApi!.SetCredentials(cloudCredentials);
                RefreshCloudConnection(); await RefreshCloudAccountAsync(); await SyncCloudAsync();
            };
        }
        // The running task is stored in cloudRunning before it is awaited.
        cloudTimer.Tick += async (_, _) => await (cloudRunning = RefreshAndSyncCloudAsync());
        Activated += async (_, _) => await (cloudRunning = RefreshAndSyncCloudAsync());
        cloudTimer.Start();
        // cloudHttp is null when sync was not available.
        Closed += (_, _) => { cloudTimer.Stop(); cloudLifetime.Cancel(); cloudSession.Cancel(); cloudHttp?.Dispose(); };
        RefreshCloudConnection();
    }
}
