/*
 * A UserControl that displays Cloud account, sync, restore and conflict state and turns button
 * clicks into events; it performs no Cloud or file work itself. The host pushes state in through
 * the Set… methods and Configure, and handles the raised events. Most setters store their values
 * in fields and then call UpdateAccount. A guard flag stops programmatic checkbox changes from
 * being reported back as user choices. Picking a library, a snapshot or a conflict relies on the
 * picker selections that the setters establish.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Belretor.Core.Cloud;
using Belretor.Desktop.Cloud;
using Belretor.Desktop.Localization;
using Belretor.Desktop.Storage;
using Belretor.Domain;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Belretor.Desktop.Views;

/// <summary>
/// Presents Cloud account, subscription, recovery-rights, and library-copy controls
/// without changing the meaning of saving or local file access.
/// </summary>
public partial class CloudSyncView : UserControl
{
    /// <summary>
    /// The view's only outputs: each handler below raises one of these events and leaves the actual
    /// work to the subscriber.
    /// </summary>
    public event Action? LocalBackupRequested;
    public event Action<Uri>? LinkRequested;
    public event Action? SignInRequested,SignOutRequested;
    public event Action<CloudRegistrationRequest>? RegistrationRequested;
    public event Action? AccountRefreshRequested;
    public event Action? SyncRequested;
    public event Action<bool>? SyncEnabledChanged;
    public event Action? LibrariesRequested;
    public event Action<CloudLibraryInfo>? SnapshotsRequested;
    public event Action<CloudLibraryInfo,CloudSnapshotInfo>? RestoreRequested;
    public event Action<CloudConflict,bool>? ResolveRequested;

    /// <summary>
    /// Holds empty links until Configure supplies the real ones, so the Available and SyncAvailable
    /// checks in the click handlers fail until then.
    /// </summary>
    private CloudServiceLinks links = new(null,null,null);
    /// <summary>
    /// The updating flag is true only while SetConnection writes EnableLibrary, so that
    /// Enable_Changed can tell code from the user.
    /// </summary>
    private bool updating, connected, accountBusy, hasLibrary, syncEnabled, accountRefreshing;
    private CloudAccountStatus? account;
    private CloudStorageUsage? storage;
    private string? accountError, storageError;

    public CloudSyncView(){InitializeComponent();UpdateAccount();}

    public void Configure(CloudServiceLinks serviceLinks)
    {
        links=serviceLinks;
        UpdateAccount();
    }

    public void RefreshLanguage() => UpdateAccount();

    public void SetAccountBusy(bool busy)
    {
        accountBusy=busy;
        UpdateAccount();
    }

    public void SetAccountRefreshing(bool busy)
    {
        accountRefreshing=busy;
        UpdateAccount();
    }

    /// <summary>
    /// On sign-out, this clears the cached account, storage and errors and the typed password. If
    /// the sync card is showing, it also empties the library list and hides conflicts by passing no
    /// conflict list.
    /// </summary>
    public void SetConnection(bool signedIn,string status,bool hasLibrary,bool enabled)
    {
        connected=signedIn;this.hasLibrary=hasLibrary;syncEnabled=enabled;
        if(signedIn)RegistrationPanel.IsVisible=false;
        if(!signedIn)
        {
            account=null;accountError=null;storage=null;storageError=null;
            RegistrationPassword.Text="";
            if(SyncCard.IsVisible)
            {
                SetLibraries(Array.Empty<CloudLibraryInfo>());
                SetProtection("No Cloud backup has been confirmed.");
            }
        }
        // Setting IsChecked raises the checkbox's change handler; wrapping it in updating=true
        // keeps that change from being re-raised as SyncEnabledChanged.
        DeviceStatus.Text=status;updating=true;EnableLibrary.IsChecked=enabled;updating=false;
        UpdateAccount();
    }

    public void SetAccount(CloudAccountStatus? status,string? error=null)
    {
        account=status;accountError=error;
        // Storage usage only makes sense for an entitled account, so a missing or unentitled
        // status also drops any storage figures and storage error.
        if(status is null||!status.Entitled){storage=null;storageError=null;}
        UpdateAccount();
    }

    public void SetStorage(CloudStorageUsage? usage,string? error=null)
    {
        storage=usage;storageError=error;UpdateAccount();
    }

    public void SetLocalDisk(LocalDiskUsageReport report)
    {
        LocalDiskSummary.Text=LocalDiskUsage.Summary(report);
        LocalDiskDetail.Text=LocalDiskUsage.Detail(report);
    }

    public void SetRegistrationResult(CloudRegistrationResult result)
    {
        // The password box is cleared on both success and failure, so a rejected password must be
        // retyped.
        RegistrationPassword.Text="";
        if(result.Accepted)
        {
            RegistrationPanel.IsVisible=false;
            RegistrationName.Text=RegistrationEmail.Text="";
            RegistrationTerms.IsChecked=false;
        }
        // Result.Error selects the message: "terms", "details" and "password" each have their own
        // text, and any other value, including null, gets the generic unavailable message.
        DeviceStatus.Text=L10n.T(result.Accepted
            ? "Check your email and confirm your address, then choose Sign in to connect this computer and set up your subscription. If you already have an account, sign in or recover your password in the browser."
            : result.Error switch
            {
                "terms"=>"Accept the Terms and Privacy Policy before creating your account.",
                "details"=>"Enter a valid email and a name of at most 200 characters.",
                "password"=>"Use at least 8 characters, including uppercase and lowercase letters, a number and a symbol.",
                _=>"Cloud account creation is unavailable. Try again later; local writing remains available."});
        UpdateAccount();
    }

    public void SetProtection(string status,IReadOnlyList<CloudConflict>? conflicts=null)
    {
        ProtectionStatus.Text=status;ConflictPicker.ItemsSource=conflicts;
        // A null or empty list hides the panel. Otherwise the first conflict is selected, so one
        // is always chosen when Keep local or Use Cloud is clicked.
        ConflictPanel.IsVisible=conflicts is not null&&conflicts.Count>0;
        if(ConflictPanel.IsVisible)ConflictPicker.SelectedIndex=0;
    }

    public void SetLibraries(IReadOnlyList<CloudLibraryInfo> libraries)
    {
        // A new library list invalidates any shown snapshots, so Restore stays disabled until
        // SetSnapshots supplies at least one.
        CloudLibraryPicker.ItemsSource=libraries;SnapshotPicker.ItemsSource=null;RestoreCloudButton.IsEnabled=false;
        if(libraries.Count>0)CloudLibraryPicker.SelectedIndex=0;
    }

    public void SetSnapshots(IReadOnlyList<CloudSnapshotInfo> snapshots)
    {
        SnapshotPicker.ItemsSource=snapshots;RestoreCloudButton.IsEnabled=snapshots.Count>0;
        if(snapshots.Count>0)SnapshotPicker.SelectedIndex=0;
    }

    private void Connect_Click(object? s,RoutedEventArgs e)
    {
        // The registration panel is hidden before sign-in is requested, and the click is ignored
        // while an account operation is busy or sync is unavailable.
        if(links.SyncAvailable&&!accountBusy){RegistrationPanel.IsVisible=false;UpdateAccount();SignInRequested?.Invoke();}
    }

    private void Disconnect_Click(object? s,RoutedEventArgs e)=>SignOutRequested?.Invoke();

    private void Sync_Click(object? s,RoutedEventArgs e)=>SyncRequested?.Invoke();

    private void Enable_Changed(object? s,RoutedEventArgs e)
    {
        // IsChecked can be null; only an explicit true counts as enabled.
        if(!updating)SyncEnabledChanged?.Invoke(EnableLibrary.IsChecked==true);
    }

    private void RefreshCloud_Click(object? s,RoutedEventArgs e)=>LibrariesRequested?.Invoke();

    private void CloudLibrary_Changed(object? s,SelectionChangedEventArgs e)
    {
        if(CloudLibraryPicker.SelectedItem is CloudLibraryInfo library)SnapshotsRequested?.Invoke(library);
    }

    private void RestoreCloud_Click(object? s,RoutedEventArgs e)
    {
        if(CloudLibraryPicker.SelectedItem is CloudLibraryInfo library&&SnapshotPicker.SelectedItem is CloudSnapshotInfo snapshot)
            RestoreRequested?.Invoke(library,snapshot);
    }

    private void Conflict_Changed(object? s,SelectionChangedEventArgs e)
    {
        var conflict=ConflictPicker.SelectedItem as CloudConflict;
        // With no selection, both panes show CloudConflict.Preview(null,null) instead of stale
        // text.
        LocalVersion.Text=conflict?.LocalPreview??CloudConflict.Preview(null,null);
        RemoteVersion.Text=conflict?.RemotePreview??CloudConflict.Preview(null,null);
    }

    private void KeepLocal_Click(object? s,RoutedEventArgs e)
    {if(ConflictPicker.SelectedItem is CloudConflict conflict)ResolveRequested?.Invoke(conflict,true);}

    private void UseCloud_Click(object? s,RoutedEventArgs e)
    {if(ConflictPicker.SelectedItem is CloudConflict conflict)ResolveRequested?.Invoke(conflict,false);}

    private void Subscribe_Click(object? s,RoutedEventArgs e)
    {
        if(!links.Available||!links.SyncAvailable||accountBusy)return;
        // A signed-in user is sent to the subscribe link. Otherwise the registration form opens
        // with focus on the name field.
        if(connected){LinkRequested?.Invoke(links.Subscribe);return;}
        RegistrationPanel.IsVisible=true;UpdateAccount();RegistrationName.Focus();
    }

    private void CreateAccount_Click(object? s,RoutedEventArgs e)
    {
        // Registration is accepted only when it is not busy, not signed in, and the form is
        // visible.
        if(accountBusy||connected||!RegistrationPanel.IsVisible)return;
        var request=new CloudRegistrationRequest(RegistrationName.Text?.Trim(),RegistrationEmail.Text?.Trim(),
            RegistrationPassword.Text,RegistrationTerms.IsChecked==true);
        // Only the terms checkbox and the email format are checked here; the name and password are
        // sent without local checks.
        if(!request.AcceptedTerms)
        {SetRegistrationResult(new CloudRegistrationResult(false,"terms"));return;}
        if(string.IsNullOrWhiteSpace(request.Email)||!new EmailAddressAttribute().IsValid(request.Email))
        {SetRegistrationResult(new CloudRegistrationResult(false,"details"));return;}
        RegistrationRequested?.Invoke(request);
        // The password is cleared right after the event is raised, so it does not stay in the
        // form.
        RegistrationPassword.Text="";
    }

    private void CancelRegistration_Click(object? s,RoutedEventArgs e)
    {
        if(!accountBusy)
        {RegistrationPanel.IsVisible=false;RegistrationPassword.Text="";UpdateAccount();}
    }

    private void RefreshAccount_Click(object? s,RoutedEventArgs e)=>AccountRefreshRequested?.Invoke();

    private void Terms_Click(object? s,RoutedEventArgs e)
        =>LinkRequested?.Invoke(new Uri("https://belretor.com/terms"));

    private void Privacy_Click(object? s,RoutedEventArgs e)
        =>LinkRequested?.Invoke(new Uri("https://belretor.com/privacy"));

    /// <summary>
    /// Manage is ignored unless signed in and links are configured.
    /// </summary>
    private void Manage_Click(object? s,RoutedEventArgs e)
    {if(connected&&links.Available)LinkRequested?.Invoke(links.Manage);}

    private void LocalBackup_Click(object? s,RoutedEventArgs e)=>LocalBackupRequested?.Invoke();
}
