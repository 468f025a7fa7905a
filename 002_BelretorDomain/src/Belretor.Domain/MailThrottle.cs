namespace Belretor.Domain;

/// <summary>
/// Cooldowns for mail that the server decides to send on its own: mail a person asked for by an
/// action — a reset request, joining the waitlist — or that the system generates from what they wrote.
///
/// The idempotency keys let the same decision be recognised when it is made twice.
/// </summary>
public static class MailThrottle
{
    /// <summary>
    /// How long a reset request must wait before another may be queued. Asking any sooner is
    /// mailbox flooding, not recovery.
    /// </summary>
    public static readonly TimeSpan PasswordReset = TimeSpan.FromMinutes(15);

    /// <summary>A waitlist entry owes its person one acknowledgement, however their form is refreshed.</summary>
    public static readonly TimeSpan WaitlistAck = TimeSpan.FromHours(24);

    /// <summary>Cooldown between reminders about a quiet spell in writing.</summary>
    public static readonly TimeSpan WritingQuiet = TimeSpan.FromDays(2);

    /// <summary>Even a chapter finished on a busy day yields a single note, once that day.</summary>
    public static readonly TimeSpan WritingDaily = TimeSpan.FromHours(20);

    /// <summary>The cooldown a kind must clear before another may be queued, or <c>null</c> for none.</summary>
    public static TimeSpan? CooldownFor(string kind) => kind switch
    {
        "password_reset" => PasswordReset,
        "waitlist_ack" => WaitlistAck,
        "writing_quiet" => WritingQuiet,
        "writing_daily" => WritingDaily,
        _ => null,
    };

    public static string WritingQuietIdempotencyKey(Guid userId, DateTimeOffset lastWroteAt)
    {
        var day = lastWroteAt.UtcDateTime.ToString("yyyyMMdd");
        return $"writing-quiet:{userId:D}:{day}";
    }

    public static string WritingDailyIdempotencyKey(Guid userId, DateOnly localDate)
    {
        var day = localDate.ToString("yyyyMMdd");
        return $"writing-daily:{userId:D}:{day}";
    }

    public static string WaitlistAckIdempotencyKey(string email)
        => $"waitlist-ack:{email.Trim().ToLowerInvariant()}";

    /// <summary>
    /// Two resets inside the same cooldown-sized window share one key.
    /// </summary>
    public static string PasswordResetIdempotencyKey(Guid userId, DateTimeOffset utcNow)
    {
        var window = utcNow.UtcDateTime.Ticks - utcNow.UtcDateTime.Ticks % PasswordReset.Ticks;
        var bucket = new DateTime(window, DateTimeKind.Utc).ToString("yyyyMMddHHmm");
        return $"password-reset:{userId:D}:{bucket}";
    }

    /// <summary>
    /// A row that is still waiting to go, or already left, occupies the slot. Bounced, failed, and
    /// cancelled ones do not: otherwise a single refused address would lock its owner out of reset mail.
    /// </summary>
    public static bool CountsTowardCooldown(string status)
        => status == "sent" || status == "stub" || status == "queued";
}
