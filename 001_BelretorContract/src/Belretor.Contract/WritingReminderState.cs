namespace Belretor.Domain;

/// <summary>
/// The settings and counters for the writing reminders, one row per user.
///
/// <c>QuietDays</c> and the rest of the settings are what the author chose to have, not what
/// has been sent: the record of sending is <c>QuietSentAt</c>, <c>QuietIgnored</c> and
/// <c>DailySentOn</c>.
/// </summary>
public sealed record WritingReminderState(
    int QuietDays,
    bool DailyEnabled,
    int DailyMinuteOfDay,
    string TimeZone,
    DateTimeOffset? QuietSentAt,
    int QuietIgnored,
    DateOnly? DailySentOn,
    DateTimeOffset? LastWroteAt,
    DateTimeOffset CreatedAt,
    bool HasBook,
    bool DownloadOnly,
    bool EmailConfirmed,
    bool LoginDisabled)
{
    public bool CanReceive => HasBook && EmailConfirmed && !LoginDisabled && !DownloadOnly;
}
