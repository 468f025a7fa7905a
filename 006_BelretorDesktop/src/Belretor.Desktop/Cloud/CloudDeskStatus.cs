/*
 * Maps a Cloud alert to the footer's text and buttons. Null and None show nothing.
 */
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Cloud;

/// <summary>What the footer shows for a Cloud alert, and which actions it offers.</summary>
public static class CloudDeskStatus
{
    /// <summary>Unresolved choices outrank a quiet or waiting state.</summary>
    public static CloudDeskAlert WithUnresolvedChoices(CloudDeskAlert alert, bool unresolved) =>
        unresolved && alert is CloudDeskAlert.None or CloudDeskAlert.Deferred ? CloudDeskAlert.Conflict : alert;

    public static bool Shows(CloudDeskAlert? alert) => alert is not (null or CloudDeskAlert.None);

    /// <summary>
    /// Any alert without its own text, such as Failed, reads as sync paused.
    /// </summary>
    public static string Compact(CloudDeskAlert? alert) => L10n.T(alert switch
    {
        CloudDeskAlert.Conflict => "Cloud: choice needed",
        CloudDeskAlert.Deferred => "Cloud: changes waiting",
        CloudDeskAlert.SignedOut => "Cloud: signed out",
        CloudDeskAlert.StorageFull => "Cloud: storage full",
        _ => "Cloud: sync paused"
    });

    /// <summary>
    /// Retry is offered only for waiting changes or a failure. Details are offered for every shown
    /// alert except waiting changes.
    /// </summary>
    public static bool CanRetry(CloudDeskAlert? alert) => alert is CloudDeskAlert.Deferred or CloudDeskAlert.Failed;

    public static bool CanOpenDetails(CloudDeskAlert? alert) => alert is not (null or CloudDeskAlert.None or CloudDeskAlert.Deferred);
}
