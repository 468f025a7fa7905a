/*
 * Sets the visibility, enabled state and text of the account, billing, storage and sync controls
 * from the view's shared fields. Those fields are connected, account, accountBusy,
 * accountRefreshing, links, storage, the two error strings, hasLibrary and syncEnabled. The method
 * keeps no state of its own, so calling it again after any of those fields change brings every
 * control up to date.
 */
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class CloudSyncView
{
    /// <summary>Shows what the connection, subscription and storage allow; sync needs an active subscription.</summary>
    private void UpdateAccount()
    {
        // A null account counts as not entitled, so storage and sync stay off while the
        // subscription is still being checked.
        var entitled = connected && account?.Entitled == true;
        // While accountBusy is set, every account action below is disabled together.
        var idle = !accountBusy;
        SubscribeButton.IsEnabled = links.SyncAvailable && links.Available && idle;
        ConnectButton.IsVisible = !connected;
        ConnectButton.IsEnabled = links.SyncAvailable && idle;
        CreateAccountButton.IsEnabled = CancelRegistrationButton.IsEnabled = idle;
        Availability.Text = L10n.T(!links.SyncAvailable
            ? "Cloud is not configured on this installation. Local writing and backups remain available."
            : connected && account is { Entitled: false }
                ? "Cloud sync needs an active subscription. Subscribe in your browser, then choose Refresh status. Your library stays on this computer."
                : "Create your account in Belretor, confirm your email, then set up your subscription in your browser.");

        SubscriptionCard.IsVisible = connected;
        // An account error takes precedence over account state, and a null account with no error
        // reads as still loading.
        BillingSummary.Text = accountError is not null ? L10n.T(accountError) : L10n.T(account is null
            ? "Checking your subscription…"
            : !account.Entitled ? "No active Cloud subscription. Local writing stays free."
            : account.CancelAtPeriodEnd ? "Your Cloud subscription ends with this period." : "Your Cloud subscription is active.");
        // Entitled is only true when account is non-null, so the null-forgiving access here does
        // not reach a null account.
        BillingPeriod.IsVisible = entitled && account!.PeriodEnd is not null;
        // The text is filled even when the period is hidden, so it is ready once BillingPeriod
        // becomes visible.
        BillingPeriod.Text = account?.PeriodEnd is { } end
            ? L10n.F(account.CancelAtPeriodEnd ? "Ends {0:d}" : "Renews {0:d}", end.ToLocalTime()) : "";
        ManageButton.IsEnabled = connected && links.Available && idle;
        RefreshAccountButton.IsEnabled = connected && idle && !accountRefreshing;
        DisconnectButton.IsEnabled = connected && idle;

        StorageCard.IsVisible = entitled;
        StorageSummary.Text = storageError is not null ? L10n.T(storageError) : storage is { } usage
            ? L10n.F("{0} of {1} used", Size(usage.UsedBytes), Size(usage.LimitBytes)) : L10n.T("Checking Cloud storage…");
        // The bar is shown only when the limit is positive, which keeps the percentage below from
        // dividing by zero.
        StorageBar.IsVisible = storage is { LimitBytes: > 0 };
        // The value is capped at 100: for example, 6 GB used of a 5 GB limit gives 120, which is
        // shown as 100.
        StorageBar.Value = storage is { LimitBytes: > 0 } used ? Math.Min(100, 100d * used.UsedBytes / used.LimitBytes) : 0;
        StorageRetention.Text = storage is { } kept ? L10n.F("{0} of {1} recovery versions kept.", kept.SnapshotCount, kept.RetainedSnapshots) : "";

        SyncCard.IsVisible = RecoveryCard.IsVisible = connected;
        EnableLibrary.IsEnabled = entitled && hasLibrary && idle;
        SyncButton.IsEnabled = entitled && hasLibrary && syncEnabled && idle;
        LibrarySyncHint.Text = L10n.T(!hasLibrary ? "Open a library to choose whether to sync it."
            : entitled ? "Choose whether to back up and sync the library open on this computer."
            : "Sync starts once your Cloud subscription is active.");
        RefreshCloudButton.IsEnabled = connected && idle;
    }

    /// <summary>
    /// Sizes of 1 GiB or more are shown in GB and smaller ones in MB, with at most one decimal:
    /// 1610612736 bytes gives "1.5 GB" and 524288000 bytes gives "500 MB".
    /// </summary>
    private static string Size(long bytes) =>
        bytes >= 1L << 30 ? $"{bytes / (double)(1L << 30):0.#} GB" : $"{bytes / (double)(1L << 20):0.#} MB";
}
