namespace Belretor.Domain;

/// <summary>Why a read-only desk hold is active. Values are stored with <see cref="DeskModes.DownloadOnly"/>.</summary>
public static class DeskHoldReasons
{
    public const string Paused = "paused";
    public const string Canceled = "canceled";
    public const string PastDue = "past_due";
    /// <summary>The free trial ended without a paid plan.</summary>
    public const string TrialEnded = "trial_ended";
}
