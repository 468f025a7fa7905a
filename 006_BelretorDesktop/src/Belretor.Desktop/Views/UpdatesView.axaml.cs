/*
 * Binds an update panel to a DesktopUpdateService. Configure swaps which service's Changed event
 * the view listens to, and each change posts Refresh, which rebuilds the texts, visibility and
 * enabled states from the service. The check, automatic-toggle and download handlers call back
 * into the service. When the service cannot install, the download button raises LinkRequested
 * instead.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Belretor.Desktop.Localization;
using Belretor.Desktop.Updates;

namespace Belretor.Desktop.Views;

/// <summary>Update control for the desktop application.</summary>
public partial class UpdatesView : UserControl
{
    private DesktopUpdateService? service;
    /// <summary>
    /// True only while Refresh runs, so Automatic_Changed ignores the IsChecked change Refresh
    /// makes itself instead of saving it back.
    /// </summary>
    private bool updating;
    public event System.Action<System.Uri>? LinkRequested;

    public UpdatesView() { InitializeComponent(); Refresh(); }

    public void Configure(DesktopUpdateService value)
    {
        // Detaching from the previous service first stops it from still triggering Refresh;
        // passing null leaves the view unbound.
        if (service != null) service.Changed -= Updated;
        service = value;
        if (service != null) service.Changed += Updated;
        Refresh();
    }
    /// <summary>
    /// Posting runs Refresh on the UI thread whichever thread raises Changed.
    /// </summary>
    private void Updated() => Dispatcher.UIThread.Post(Refresh);

    public void Refresh()
    {
        updating = true;
        InstalledVersion.Text = L10n.F("Installed version {0}", service?.CurrentVersion ?? DesktopUpdateService.InstalledVersion);
        // The pattern fails for a null service, so checking is possible only when a service is
        // bound and idle.
        CheckButton.IsEnabled = service is { Checking: false, Installing: false, RestartPending: false };
        AutomaticChoice.IsEnabled = service is not null;
        AutomaticChoice.IsChecked = service?.Options.Automatic ?? false;
        // Without a service the status text keeps whatever it already shows.
        if (service is not null) UpdateStatus.Text = service.Status;
        AvailablePanel.IsVisible = service?.Available != null;
        ReleaseTitle.Text = service?.Available is { } release ? "Belretor " + release.Version : "";
        ReleaseNotes.Text = service?.Available?.Notes ?? "";
        DownloadButton.Content = service?.CanInstall == true
            ? L10n.T(service.RestartPending ? "Restart to update" : "Update now…") : L10n.T("Download from Belretor");
        // Unlike the check button, this ignores RestartPending, so "Restart to update" stays
        // clickable.
        DownloadButton.IsEnabled = service is { Checking: false, Installing: false };
        UpdateActionNote.Text = service?.CanInstall == true
            ? L10n.T("Belretor will download and verify the update, save your work, then restart to finish installing.")
            : L10n.T("Save your work, download the new version, then replace Belretor in Applications.");
        updating = false;
    }

    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        if (service is not null) await service.CheckAsync(true);
    }
    private void Automatic_Changed(object sender, RoutedEventArgs e)
    {
        if (updating || service is null) return;
        try { service.SetAutomatic(AutomaticChoice.IsChecked == true); }
        catch (System.Exception exception) when (exception is System.IO.IOException || exception is System.UnauthorizedAccessException)
        {
            // Refresh first resets the checkbox to the stored option, then the error message
            // replaces the status Refresh just set.
            Refresh();
            UpdateStatus.Text = L10n.T("Your update preference could not be saved. Please check this computer’s storage.");
        }
    }
    private void Download_Click(object sender, RoutedEventArgs e)
    {
        if (service?.Available is null) return;
        // When installing is not possible, the host is asked to open the download page.
        if (service.CanInstall) service.StartUpdate();
        else LinkRequested?.Invoke(new System.Uri("https://updates.example/downloads"));
    }
}
