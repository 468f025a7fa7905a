/*
 * Two init-only records for writing reminders. One holds an author's reminder settings and send
 * state. The other repeats those fields alongside account, plan, book and last-writing facts. Both
 * use the same defaults (3 quiet days, 540 minutes, "UTC"), so an unset value reads the same on
 * either.
 */
namespace Belretor.Domain.Entities;

/// <summary>Opt-in writing check-ins for an author.</summary>
public sealed class AuthorWritingReminders
{
    public Guid UserId { get; init; }
    public bool DailyEnabled { get; init; }
    public int QuietDays { get; init; } = 3;
    /// <summary>
    /// The default is 9 * 60 = 540 minutes, which is 09:00 when counted from midnight.
    /// </summary>
    public int DailyMinuteOfDay { get; init; } = 9 * 60;
    public string TimeZone { get; init; } = "UTC";
    public DateTimeOffset? QuietSentAt { get; init; }
    public int QuietIgnored { get; init; }
    public DateOnly? DailySentOn { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}

/// <summary>An author eligible for reminder evaluation.</summary>
public sealed class WritingReminderCandidate
{
    public Guid UserId { get; init; }
    public bool Paused { get; init; }
    public bool LoginDisabled { get; init; }
    /// <summary>
    /// Empty rather than null when no plan is set.
    /// </summary>
    public string Plan { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? LastWroteAt { get; init; }
    public Guid? LastBookId { get; init; }
    public string? LastBookTitle { get; init; }
    public bool HasBook { get; init; }
    public bool DailyEnabled { get; init; }
    public int QuietDays { get; init; } = 3;
    public int DailyMinuteOfDay { get; init; } = 9 * 60;
    public string TimeZone { get; init; } = "UTC";
    public DateTimeOffset? QuietSentAt { get; init; }
    public int QuietIgnored { get; init; }
    public DateOnly? DailySentOn { get; init; }
}
