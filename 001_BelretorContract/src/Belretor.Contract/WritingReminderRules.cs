namespace Belretor.Domain;

/// <summary>
/// Pure rules for the writing reminders. Two messages go out as email: a gentle daily
/// nudge at a chosen time of day, and a quiet one sent once after a stretch with no writing.
/// The quiet nudge stops after it has gone out three times unanswered.
///
/// These types decide and format only.
/// </summary>
public static class WritingReminderRules
{
    /// <summary>How often the delivery decision runs. The daily window below is longer than
    /// this, so a run that is somehow missed does not lose the day.</summary>
    public static readonly TimeSpan Tick = TimeSpan.FromMinutes(15);

    /// <summary>How long after the chosen time is still counted as that day.</summary>
    public static readonly TimeSpan DailyWindow = TimeSpan.FromHours(2);

    /// <summary>The quiet reminder stops after this many ignored ones.</summary>
    public const int MaxIgnoredQuiet = 3;

    public static readonly int[] QuietDaysChoices = { 0, WritingReminderRules.DefaultQuietDays, 7, 14 };
    public const int DefaultQuietDays = 3;

    public static bool IsQuietDays(int days)
        => days == 0 || days == WritingReminderRules.DefaultQuietDays || days == 7 || days == 14;
    public const int BatchLimit = 50;

    /// <summary>The route the email's unsubscribe link resolves.</summary>
    public const string UnsubscribePath = "/reminders/unsubscribe";

    public const string UnsubscribedPath = "/reminders/unsubscribed";

    /// <summary>Clock time stored as minutes after midnight, snapped to the step below.</summary>
    public const int DefaultDailyMinute = 9 * 60;

    public const int MinuteStep = 15;
    public const int TimeZoneMaxChars = 64;

    /// <summary>Snapped to the nearest 15 minutes, so the picker and the job agree on a value.</summary>
    public static int SnapMinute(int minute)
    {
        var snapped = (int)Math.Round(WritingReminderRules.ClampMinute(minute) / (double)WritingReminderRules.MinuteStep, MidpointRounding.AwayFromZero) * WritingReminderRules.MinuteStep;
        return Math.Clamp(snapped, 0, 1425);
    }

    public static int ClampMinute(int minute) => Math.Clamp(minute, 0, 1439);

    public static string FormatClock(int minuteOfDay)
    {
        var clamped = WritingReminderRules.ClampMinute(minuteOfDay);
        return $"{clamped / 60:D2}:{clamped % 60:D2}";
    }

    /// <summary>Reads "09:45" or "9:45 AM" as a minute of day, or falls back to the default.</summary>
    public static int ParseClock(string? value)
    {
        var text = (value ?? "").Trim();
        if (text.Length == 0)
        {
            return WritingReminderRules.DefaultDailyMinute;
        }

        if (TimeOnly.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out var t)
            || TimeOnly.TryParse(text, out t))
        {
            return WritingReminderRules.ClampMinute((t.Hour * 60) + t.Minute);
        }

        return WritingReminderRules.DefaultDailyMinute;
    }

    /// <summary>
    /// The system id, or "UTC" when the name is not one this machine has. A setting that
    /// cannot be read falls back rather than silently never reminding anyone.
    /// </summary>
    public static string NormaliseTimeZone(string? value)
    {
        var text = (value ?? "").Trim();
        if (text.Length > WritingReminderRules.TimeZoneMaxChars)
        {
            text = text[..WritingReminderRules.TimeZoneMaxChars].Trim();
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            return "UTC";
        }

        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(text).Id;
        }
        catch (TimeZoneNotFoundException)
        {
            return "UTC";
        }
        catch (InvalidTimeZoneException)
        {
            return "UTC";
        }
    }

    public static TimeZoneInfo Zone(string? value)
    {
        var id = WritingReminderRules.NormaliseTimeZone(value);
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(id);
        }
        catch (TimeZoneNotFoundException)
        {
            return TimeZoneInfo.Utc;
        }
        catch (InvalidTimeZoneException)
        {
            return TimeZoneInfo.Utc;
        }
    }

    /// <summary>
    /// <c>null</c> when the settings are valid, otherwise the reason one is wrong.
    /// </summary>
    public static string? Validate(int quietDays, bool dailyEnabled, int dailyMinuteOfDay, string? timeZone)
    {
        if (!WritingReminderRules.IsQuietDays(quietDays))
        {
            return "Quiet reminders are off, 3 days, 7 days, or 14 days.";
        }

        if (dailyMinuteOfDay is < 0 or >= 1440)
        {
            return "Pick a time on the clock.";
        }

        if ((timeZone ?? "").Trim().Length > WritingReminderRules.TimeZoneMaxChars)
        {
            return "That time zone is too long.";
        }

        return null;
    }

    /// <summary>
    /// What, if anything, to send this author right now. Daily is checked first.
    /// </summary>
    public static WritingReminderKind Decide(WritingReminderState state, DateTimeOffset utcNow)
    {
        ArgumentNullException.ThrowIfNull(state);

        if (!state.CanReceive)
        {
            return WritingReminderKind.None;
        }

        if (WritingReminderRules.DailyDue(state, utcNow))
        {
            return WritingReminderKind.Daily;
        }

        if (WritingReminderRules.QuietDue(state, utcNow))
        {
            return WritingReminderKind.Quiet;
        }

        return WritingReminderKind.None;
    }

    public static bool DailyDue(WritingReminderState state, DateTimeOffset utcNow)
    {
        ArgumentNullException.ThrowIfNull(state);

        if (!state.CanReceive || !state.DailyEnabled)
        {
            return false;
        }

        var zone = WritingReminderRules.Zone(state.TimeZone);
        var local = TimeZoneInfo.ConvertTime(utcNow, zone);
        var today = DateOnly.FromDateTime(local.DateTime);

        if (state.DailySentOn == today)
        {
            return false;
        }

        // Someone who wrote today has no reason to be asked whether they wrote today.
        var lastWroteAt = state.LastWroteAt ?? state.CreatedAt;
        var wroteAt = TimeZoneInfo.ConvertTime(lastWroteAt, zone);
        if (DateOnly.FromDateTime(wroteAt.DateTime) == today)
        {
            return false;
        }

        var dueAt = local.Date.AddMinutes(state.DailyMinuteOfDay);
        var closesAt = dueAt.Add(WritingReminderRules.DailyWindow);
        if (closesAt.Date != dueAt.Date)
        {
            closesAt = dueAt.Date.AddDays(1);
        }

        return local.DateTime >= dueAt && local.DateTime < closesAt;
    }

    public static bool QuietDue(WritingReminderState state, DateTimeOffset utcNow)
    {
        ArgumentNullException.ThrowIfNull(state);

        if (!state.CanReceive || state.QuietDays <= 0)
        {
            return false;
        }

        if (state.QuietIgnored >= WritingReminderRules.MaxIgnoredQuiet)
        {
            return false;
        }

        // From the last writing if there has been any, otherwise from when the account began.
        // Someone who never wrote is exactly who this should find.
        var since = state.LastWroteAt ?? state.CreatedAt;
        if (utcNow - since < TimeSpan.FromDays(state.QuietDays))
        {
            return false;
        }

        // One already sent for this stretch must not be sent again.
        var sent = state.QuietSentAt;
        if (sent is { } outAt && outAt >= since)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Where the email takes the author: the desk on their book, or the library when there is
    /// no book.
    /// </summary>
    public static string DeskPath(Guid? bookId)
        => bookId is { } book ? "/books/" + book.ToString("D") : "/library";

    /// <summary>
    /// Absolute URL for a reminder email: the book desk when there is a book, else the library.
    /// </summary>
    public static string OpenUrl(string origin, Guid? bookId)
        => WritingReminderRules.Join(origin, WritingReminderRules.DeskPath(bookId));

    /// <summary>The reminder settings page.</summary>
    public static string SettingsUrl(string origin) => WritingReminderRules.Join(origin, "/settings/reminders");

    /// <summary>
    /// The unsubscribe link carrying the escaped token.
    /// </summary>
    public static string UnsubscribeUrl(string origin, string token)
        => WritingReminderRules.Join(origin, WritingReminderRules.UnsubscribePath) + "?t=" + Uri.EscapeDataString(token);

    /// <summary>
    /// The landing page after unsubscribing: the kind on success, an error flag otherwise.
    /// </summary>
    public static string UnsubscribedUrl(string origin, string kind, bool ok)
    {
        var safe = ok ? "kind=" + Uri.EscapeDataString(kind ?? "") : "error=1";
        return WritingReminderRules.Join(origin, WritingReminderRules.UnsubscribedPath) + "?" + safe;
    }

    /// <summary>A blank origin still produces an absolute link, mail clients do not open relative ones.</summary>
    private static string Join(string? origin, string path)
    {
        var trimmed = (origin ?? "").Trim().TrimEnd('/');
        if (trimmed.Length == 0)
        {
            trimmed = "https://app.belretor.com";
        }

        var safe = path.StartsWith('/') ? path : "/" + path;
        return trimmed + safe;
    }
}
