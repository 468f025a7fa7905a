/*
 * Decides when to fetch the release feed, compares the newest release with the running version,
 * and fronts an optional native installer. CheckAsync runs only when nothing else is busy and, for
 * automatic checks, once a day; it records the attempt in UpdatePreferences, then sets Available
 * and the status message. StartUpdate passes control to the installer, whose events are relayed
 * through Changed. A restart request runs PrepareRestart before the installer is told whether to
 * proceed, and the lifetime token lets Dispose stop all of this.
 */
using Belretor.Desktop.Localization;
using Belretor.Desktop.Storage;
using Belretor.Domain.Distribution;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace Belretor.Desktop.Updates;

/// <summary>Checks the public release feed and coordinates the installer updater.</summary>
public sealed class DesktopUpdateService : IDisposable
{
    private readonly HttpClient http;
    private readonly UpdatePreferences preferences;
    private readonly string rid;
    private readonly TimeProvider clock;
    private readonly IDesktopUpdateInstaller? installer;
    /// <summary>
    /// Cancelled by Dispose; checks are linked to it, and checking, starting an update and restart
    /// handling all refuse to act once it is cancelled.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Seeded from saved preferences so the daily limit survives app restarts; set in memory before
    /// the request, so even a failed save still blocks an immediate automatic retry.
    /// </summary>
    private DateTimeOffset? lastAttempt;
    /// <summary>
    /// True while PrepareRestart runs; it makes Installing true, which keeps checks and StartUpdate
    /// blocked meanwhile.
    /// </summary>
    private bool preparingRestart;
    private LocalizedText status = new("Check for a new version when you’re ready.");

    /// <summary>Starts with the saved update preferences.</summary>
    public DesktopUpdateService(
        HttpClient http, UpdatePreferences preferences, string currentVersion, string rid, TimeProvider? time = null,
        IDesktopUpdateInstaller? installer = null)
    {
        this.http = http;
        this.preferences = preferences;
        CurrentVersion = currentVersion;
        this.rid = rid;
        clock = time ?? TimeProvider.System;
        this.installer = installer;
        lastAttempt = preferences.Current.LastAttempt;
        if (installer is not null)
        {
            installer.Changed += InstallerChanged;
            installer.RestartRequested += RestartRequested;
        }
    }

    /// <summary>Raised after the update state changes.</summary>
    public event Action? Changed;

    /// <summary>Saves current work before a restarting updater continues.</summary>
    public Func<Task<bool>>? PrepareRestart { get; set; }

    /// <summary>The version currently running.</summary>
    public string CurrentVersion { get; }

    /// <summary>Current preferences shown by Settings.</summary>
    public UpdateOptions Options => preferences.Current;

    /// <summary>The newer release awaiting installation, if any.</summary>
    public DesktopRelease? Available { get; private set; }

    /// <summary>Whether a check is currently running.</summary>
    public bool Checking { get; private set; }

    /// <summary>Whether this platform has a native installer updater.</summary>
    public bool CanInstall => installer?.IsAvailable == true;

    /// <summary>Whether the installer updater is currently running.</summary>
    public bool Installing => preparingRestart || installer?.IsBusy == true;

    /// <summary>Whether an installed update is ready to restart.</summary>
    public bool RestartPending => installer?.RestartPending == true;

    /// <summary>Whether Settings may show an unread notification.</summary>
    public bool ShowNotification => Available is not null && Options.DismissedVersion != Available.Version;

    /// <summary>The current state message.</summary>
    public string Status =>
        preparingRestart
            ? L10n.T("Saving your work before restarting…")
            : RestartPending
                ? L10n.T("The update is ready. Finish saving your work, then restart to install it.")
                : Installing
                    ? L10n.T("Follow the update window to download and install the new version.")
                : status.ToString();

    /// <summary>The binary version running now.</summary>
    public static string InstalledVersion =>
        typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";

    /// <summary>The operating system architecture running now.</summary>
    public static string CurrentRid =>
        (OperatingSystem.IsMacOS() ? "osx" : OperatingSystem.IsWindows() ? "win" : "linux")
        + (RuntimeInformation.OSArchitecture == Architecture.Arm64
            ? "-arm64"
            : RuntimeInformation.OSArchitecture == Architecture.X64
                ? "-x64"
                : "-unsupported");

    /// <summary>Creates the user's desktop update service.</summary>
    public static DesktopUpdateService Create() => new(
        new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) },
        new UpdatePreferences(UpdatePreferences.DefaultPath),
        InstalledVersion,
        CurrentRid,
        installer: SparkleUpdateInstaller.Create());

    /// <summary>Changes whether this device checks automatically.</summary>
    public void SetAutomatic(bool value)
    {
        preferences.Set(Options with { Automatic = value });
        Changed?.Invoke();
    }

    /// <summary>Dismisses the current available release notification.</summary>
    public void Dismiss()
    {
        if (Available is not null)
        {
            // Storing the version rather than a flag means a later, different release makes
            // ShowNotification true again.
            preferences.Set(Options with { DismissedVersion = Available.Version });
        }
        Changed?.Invoke();
    }

    /// <summary>Checks for a higher release once per day when automatic updates are on.</summary>
    public async Task CheckAsync(bool manual = false)
    {
        // Manual checks skip only the busy and disposed tests. Automatic ones also need Automatic
        // on and no attempt in the last day: an attempt at 09:00 blocks until 09:00 the next day,
        // but a saved attempt later than now, as after a clock change, does not block.
        var now = clock.GetUtcNow();
        if (Checking || Installing || RestartPending || lifetime.IsCancellationRequested
            || !manual && (!Options.Automatic
                || lastAttempt is { } started && started <= now && now - started < TimeSpan.FromDays(1)))
        {
            return;
        }
        Checking = true;
        status = L10n.M("Checking for updates…");
        Changed?.Invoke();
        lastAttempt = now;

        try
        {
            using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            request.CancelAfter(TimeSpan.FromSeconds(15));

            // Saving inside the try means a failed preference write is caught below like a network
            // failure, and finally still resets Checking.
            preferences.Set(Options with { LastAttempt = now });
            // Reading only headers first lets the body be size-limited below; an environment
            // variable overrides the feed address.
            using var response = await http.GetAsync(Environment.GetEnvironmentVariable("BELRETOR_UPDATE_FEED") ?? "https://downloads.example/downloads/stable.json", HttpCompletionOption.ResponseHeadersRead, request.Token);
            // A missing feed is a normal state rather than an error; finally still clears Checking
            // and raises Changed after this return.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                Available = null;
                status = L10n.M("There is no public desktop release yet.");
                return;
            }
            // Any other non-2xx status throws, including redirects, which the client built by
            // Create does not follow.
            response.EnsureSuccessStatusCode();

            // Buffers at most 65536 bytes; a larger feed fails here and is reported as a failed
            // check.
            await response.Content.LoadIntoBufferAsync(65536, request.Token);
            var bytes = await response.Content.ReadAsByteArrayAsync(request.Token);
            // An unparsable feed or version throws InvalidDataException, which the catch below
            // turns into the offline message.
            var release = DesktopReleases.Parse(bytes)
                ?? throw new InvalidDataException(L10n.T("The release information could not be verified."));
            if (!DesktopReleases.TryVersion(CurrentVersion, out var current) || !DesktopReleases.TryVersion(release.Version, out var latest))
            {
                throw new InvalidDataException(L10n.T("The version could not be compared."));
            }

            // A release with no asset for this rid, including one with no assets at all, is hidden
            // even when newer.
            if (release.Assets.All(a => a.Rid != rid))
            {
                Available = null;
                status = L10n.M("This release has no installer for this computer.");
                return;
            }

            // Equal or older versions clear Available; running 1.2.0 against a feed version of
            // 1.3.0 offers the release.
            Available = latest > current ? release : null;
            status = Available is null ? L10n.M("You’re up to date.") : L10n.M("Belretor {0} is ready to download.", release.Version);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or OperationCanceledException or UnauthorizedAccessException)
        {
            status = L10n.M("Could not check for updates. Your app and library still work offline. Try again later.");
        }
        finally
        {
            Checking = false;
            Changed?.Invoke();
        }
    }

    /// <summary>Asks the native updater to resume, check, or start installation.</summary>
    public bool StartUpdate()
    {
        // Refuses without a working installer, while another operation runs, after Dispose, or
        // when there is neither an Available release nor a pending restart to finish.
        if (!CanInstall || Checking || Installing || lifetime.IsCancellationRequested || Available is null && !RestartPending)
        {
            return false;
        }

        try
        {
            installer!.StartUpdate();
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or ExternalException)
        {
            // Catches failures such as the installer's UI-thread check; they only change the
            // message.
            status = L10n.M("Could not start the update. Your app and library still work. Try again later.");
            Changed?.Invoke();
            return false;
        }
    }

    private void InstallerChanged() => Changed?.Invoke();

    /// <summary>
    /// async void because it handles an event; the guard ignores repeat requests while one is being
    /// prepared.
    /// </summary>
    private async void RestartRequested()
    {
        if (preparingRestart || lifetime.IsCancellationRequested)
        {
            return;
        }
        preparingRestart = true;
        Changed?.Invoke();
        var ready = false;
        try
        {
            // A missing handler, a false result or an exception all leave ready false, so the
            // installer is told not to restart.
            ready = PrepareRestart is not null && await PrepareRestart();
        }
        catch (Exception)
        {
            status = L10n.M("Could not save your work before the update. Resolve any unsaved work, then try again.");
        }
        finally
        {
            preparingRestart = false;
            // After Dispose the installer has been released, so it is not called back.
            if (!lifetime.IsCancellationRequested)
            {
                installer?.CompleteRestart(ready);
                Changed?.Invoke();
            }
        }
    }

    /// <summary>Releases network and installer resources.</summary>
    public void Dispose()
    {
        // Cancelling first stops in-flight checks and makes a pending restart handler skip the
        // installer; handlers are detached before the installer is disposed.
        lifetime.Cancel();
        PrepareRestart = null;
        if (installer is not null)
        {
            installer.Changed -= InstallerChanged;
            installer.RestartRequested -= RestartRequested;
            installer.Dispose();
        }
        http.Dispose();
        lifetime.Dispose();
    }
}
