/*
 * Defines the rules for story dates, where a date is a year with an optional month and day, and
 * for series calendars that are either Gregorian or built from custom months. Nullable form fields
 * and DTOs become dates through Parse and FromDto, which turn non-positive months and days into
 * null. Override and InheritSpan merge authored dates with fallback dates, and ValidateSpan checks
 * ranges by comparing Ordinal day numbers. Gregorian calendars use the built-in twelve months with
 * real leap years, while custom calendars have a fixed year length. Format, FormatSpan and
 * FillWhenLabel turn dates into display text, and TimelineEventStatuses maps raw status strings
 * onto two values.
 */
using System.Globalization;
using Belretor.Domain.Contracts;

namespace Belretor.Domain;

public static class TimelineEventStatuses
{
    public const string Accepted = "accepted";
    public const string Pending = "pending";
    public static bool IsPending(string? value) => Normalise(value) == Pending;
    public static bool IsAccepted(string? value) => Normalise(value) == Accepted;

    public static string Normalise(string? value)
    {
        var normalised = value?.Trim().ToLowerInvariant();
        // Only "pending", "proposed" and "draft" become Pending, matched after trimming and
        // ignoring case; null, blank and any other text such as "rejected" count as Accepted.
        return normalised is Pending or "proposed" or "draft" ? Pending : Accepted;
    }
}

public static class CalendarRules
{
    public const int MaxTitleLength = 80;
    public const int MaxEpochLength = 24;
    public const int MaxNoteLength = 400;
    public const int MaxMonthNameLength = 40;
    public const int MinMonthDays = 1;
    /// <summary>
    /// Also serves in DaysInMonth as the day limit for a month index that a custom calendar does
    /// not have.
    /// </summary>
    public const int MaxMonthDays = 99;
    public const string DefaultTitle = "Standard calendar";

    /// <summary>
    /// February is listed as 28 days, but day limits and ordinals come from GregorianDaysInMonth,
    /// so leap years still allow 29 February.
    /// </summary>
    public static readonly IReadOnlyList<CalendarMonthSpec> GregorianMonths =
    [
        new(1, "January",   "Jan", 31),
        new(2, "February",  "Feb", 28),
        new(3, "March",     "Mar", 31),
        new(4, "April",     "Apr", 30),
        new(5, "May",       "May", 31),
        new(6, "June",      "Jun", 30),
        new(7, "July",      "Jul", 31),
        new(8, "August",    "Aug", 31),
        new(9, "September", "Sep", 30),
        new(10,"October",   "Oct", 31),
        new(11,"November",  "Nov", 30),
        new(12,"December",  "Dec", 31),
    ];

    /// <summary>
    /// Builds a Gregorian spec with the default title, a trimmed era label and an empty note.
    /// </summary>
    public static SeriesCalendarSpec Standard(string? epochLabel = null) =>
        new(
            "gregorian",
            DefaultTitle,
            (epochLabel ?? "").Trim(),
            GregorianMonths,
            "");

    /// <summary>Validate a calendar definition before persistence or export.</summary>
    public static string? ValidateSpec(
        string? kind,
        string? title,
        string? epochLabel,
        string? note,
        IReadOnlyList<CalendarMonthSpec> months)
    {
        // Title and era limits apply after trimming, but the note limit counts the raw untrimmed
        // text.
        if ((title ?? "").Trim().Length > MaxTitleLength)
            return $"Calendar name must be {MaxTitleLength} characters or fewer.";
        if ((epochLabel ?? "").Trim().Length > MaxEpochLength)
            return $"Era label must be {MaxEpochLength} characters or fewer.";
        if ((note ?? "").Length > MaxNoteLength)
            return $"Calendar note must be {MaxNoteLength} characters or fewer.";

        var normalisedKind = CalendarKinds.Normalise(kind);
        // Validation runs on the normalised months, so for a Gregorian kind the supplied months
        // are ignored and the built-in list is checked instead.
        var normalisedMonths = NormaliseMonths(normalisedKind, months);
        if (normalisedMonths.Count == 0) return "A calendar needs at least one month.";

        // Returns the message for the first failing month only, so callers see one error at a
        // time.
        foreach (var month in normalisedMonths)
        {
            if (string.IsNullOrWhiteSpace(month.Name)) return "Each month needs a name.";
            if (month.Name.Trim().Length > MaxMonthNameLength)
                return $"Month names must be {MaxMonthNameLength} characters or fewer.";
            if (month.Days is < MinMonthDays or > MaxMonthDays)
                return $"A month must last between {MinMonthDays} and {MaxMonthDays} days.";
        }
        return null;
    }

    /// <summary>Series-authored months replace the built-in Gregorian month names.</summary>
    public static IReadOnlyList<CalendarMonthSpec> NormaliseMonths(string? kind, IReadOnlyList<CalendarMonthSpec>? months)
    {
        if (CalendarKinds.IsGregorian(kind)) return GregorianMonths;
        // Months are renumbered by their position starting at 1, and any incoming Index is
        // discarded; a blank short name defaults to the first three characters of the trimmed
        // name, so " Frostmoon " gives "Fro".
        if (months is { Count: > 0 })
            return months.Select((month, index) => new CalendarMonthSpec(
                index + 1,
                month.Name.Trim(),
                string.IsNullOrWhiteSpace(month.ShortName) ? ShortName(month.Name) : month.ShortName.Trim(),
                month.Days)).ToList();
        // A custom kind with a null or empty month list falls back to the Gregorian months.
        return GregorianMonths;
    }

    /// <summary>
    /// Blank or legacy built-in names keep their long-standing author-facing label.
    /// Custom names are preserved exactly.
    /// </summary>
    public static string NormaliseTitle(string? title)
    {
        var trimmed = (title ?? "").Trim();
        // "Earth calendar" is matched in any letter case and mapped to DefaultTitle.
        if (trimmed.Length == 0 || string.Equals(trimmed, "Earth calendar", StringComparison.OrdinalIgnoreCase))
            return DefaultTitle;
        return trimmed;
    }

    /// <summary>
    /// Unlike ValidateSpec, this trims the note and applies NormaliseTitle, so the stored spec can
    /// differ from the validated input.
    /// </summary>
    public static SeriesCalendarSpec Normalise(
        string? kind,
        string? title,
        string? epochLabel,
        string? note,
        IReadOnlyList<CalendarMonthSpec>? months)
    {
        var normalisedKind = CalendarKinds.Normalise(kind);
        return new SeriesCalendarSpec(
            normalisedKind,
            NormaliseTitle(title),
            (epochLabel ?? "").Trim(),
            NormaliseMonths(normalisedKind, months),
            (note ?? "").Trim());
    }

    /// <summary>
    /// Combine the nullable scalar fields used by writer forms/API records into
    /// the canonical structure. Month and day are independently optional.
    /// </summary>
    public static StoryDate? Parse(int? year, int? month, int? day)
        => year is null ? null : new StoryDate(year.Value, Positive(month), Positive(day));

    /// <summary>
    /// Treats month or day values of 0 or less as absent, the same way Parse does.
    /// </summary>
    public static StoryDate? FromDto(StoryDateDto? dto)
        => dto is null ? null : new StoryDate(dto.Year, Positive(dto.Month), Positive(dto.Day));

    public static StoryDateDto? ToDto(StoryDate? date)
        => date is null ? null : new StoryDateDto(date.Year, date.Month, date.Day);

    public static StoryDateDto? ToDto(int? year, int? month, int? day)
        => ToDto(Parse(year, month, day));

    /// <summary>
    /// Element override: missing lower units inherit from the fallback; a fallback
    /// day is only inherited when the resulting month matches the fallback month.
    /// </summary>
    public static StoryDate? Override(StoryDate? authored, StoryDate? fallback)
    {
        // The year always comes from the authored date. Authored (1200, –, –) with fallback (1199,
        // 3, 14) gives (1200, 3, 14), but authored (1200, 5, –) gives (1200, 5, –) because the
        // fallback day belongs to month 3.
        if (authored is null) return fallback;
        if (fallback is null) return authored;
        var month = authored.Month ?? fallback.Month;
        var day = authored.Day ?? (month == fallback.Month ? fallback.Day : null);
        return new StoryDate(authored.Year, month, day);
    }

    /// <summary>Inherit each end coordinate independently so a day can override only itself.</summary>
    public static (StoryDate? Start, StoryDate? End) InheritSpan(
        StoryDate? authoredStart, StoryDate? authoredEnd,
        StoryDate? fallbackStart, StoryDate? fallbackEnd,
        SeriesCalendarSpec? calendar)
    {
        var start = Override(authoredStart, fallbackStart);
        var end = Override(authoredEnd, fallbackEnd);
        // Inherited coordinates are incremental overrides: a valid day from
        // one range must not combine with an unrelated inherited month/year.
        if (calendar is not null && ValidateSpan(start, end, calendar) is not null) end = null;
        return (start, end);
    }

    /// <summary>
    /// A null date is valid. A day needs a month, the month must be an index on the calendar, and
    /// the day must fit that month's length in that year.
    /// </summary>
    public static string? ValidateDate(StoryDate? date, SeriesCalendarSpec calendar, string field = "Date")
    {
        if (date is null) return null;
        if (date.Month is { } month)
        {
            if (month < 1 || month > calendar.Months.Count)
                return $"{field} month is not on this calendar.";
            if (date.Day is { } day)
            {
                var maxDay = DaysInMonth(calendar, date.Year, month);
                if (day < 1 || day > maxDay)
                    return $"{field} day must be between 1 and {maxDay}.";
            }
        }
        else if (date.Day is not null)
            return $"{field} needs a month if it has a day.";
        return null;
    }

    public static string? ValidateSpan(StoryDate? start, StoryDate? end, SeriesCalendarSpec calendar)
    {
        var startError = ValidateDate(start, calendar, "Start");
        if (startError is not null) return startError;
        if (end is null) return null;
        // An end with no start is rejected, but a start with no end is accepted.
        if (start is null) return "A range needs a start date.";

        var endError = ValidateDate(end, calendar, "End");
        if (endError is not null) return endError;

        var startOrdinal = Ordinal(start, calendar);
        // The start is compared at its earliest day and the end at its latest day. A start in June
        // 2020 with an end of just 2020 passes, because the end counts as 31 December.
        var endOrdinal = Ordinal(end, calendar, endOfBucket: true);
        if (startOrdinal is not null && endOrdinal is not null && endOrdinal < startOrdinal)
            return "The end must be on or after the start.";

        return null;
    }

    /// <summary>Order sparse dates deterministically using each month's real length.</summary>
    public static long? Ordinal(StoryDate? date, SeriesCalendarSpec calendar, bool endOfBucket = false)
    {
        if (date is null) return null;
        // A missing month or day becomes the first unit, or with endOfBucket the last one; e.g.
        // year 5 on a custom calendar becomes month 1, day 1.
        var month = date.Month ?? (endOfBucket ? calendar.Months.Count : 1);
        var day = date.Day ?? (endOfBucket ? DaysInMonth(calendar, date.Year, month) : 1);
        if (CalendarKinds.IsGregorian(calendar.Kind))
        {
            month = Math.Clamp(month, 1, 12);
            day = Math.Clamp(day, 1, GregorianDaysInMonth(date.Year, month));
            return GregorianDayNumber(date.Year, month, day);
        }
        // A custom calendar with no months has no ordinal, and ValidateSpan then skips its order
        // check.
        if (calendar.Months.Count == 0) return null;
        month = Math.Clamp(month, 1, calendar.Months.Count);
        var maxDay = calendar.Months[month - 1].Days;
        day = Math.Clamp(day, 1, maxDay);
        var daysPerYear = calendar.Months.Sum(m => m.Days);
        var dayOfYear = calendar.Months.Take(month - 1).Sum(m => m.Days) + day;
        // On a custom calendar with months of 10 and 20 days, year 3, month 2, day 5 gives 3 × 30
        // + 10 + 5 = 105.
        return (long)date.Year * daysPerYear + dayOfYear;
    }

    public static int DaysInMonth(SeriesCalendarSpec calendar, int year, int month)
    {
        if (CalendarKinds.IsGregorian(calendar.Kind))
            return month is >= 1 and <= 12 ? GregorianDaysInMonth(year, month) : 31;
        return month >= 1 && month <= calendar.Months.Count
            ? calendar.Months[month - 1].Days
            : MaxMonthDays;
    }

    public static bool IsGregorianLeapYear(int year)
        => year % 4 == 0 && (year % 100 != 0 || year % 400 == 0);

    public static string FormatYear(int year, string? epochLabel = null)
    {
        // Keep years compact and deterministic rather than relying on
        // DateTime's 1..9999 display range.
        var absolute = Math.Abs(year);
        // Years of 10000 or more get invariant thousands separators, so 12345 becomes "12,345" and
        // -12345 becomes "-12,345".
        var value = absolute >= 10000
            ? year.ToString("#,0", CultureInfo.InvariantCulture)
            : year.ToString(CultureInfo.InvariantCulture);
        if (year < 0 && !value.StartsWith('-')) value = "-" + value;
        return string.IsNullOrWhiteSpace(epochLabel) ? value : $"{value} {epochLabel.Trim()}";
    }

    public static int GregorianDaysInMonth(int year, int month) => month switch
    {
        2 => IsGregorianLeapYear(year) ? 29 : 28,
        4 or 6 or 9 or 11 => 30,
        _ => 31,
    };

    /// <summary>DateOnly for 1..9999; arithmetic extension beyond .NET's epoch.</summary>
    public static long GregorianDayNumber(int year, int month, int day)
    {
        month = Math.Clamp(month, 1, 12);
        day = Math.Clamp(day, 1, GregorianDaysInMonth(year, month));
        // DateOnly.DayNumber counts from 0001-01-01 as day 0, and the arithmetic branches below
        // continue that same numbering.
        if (year is >= 1 and <= 9999) return new DateOnly(year, month, day).DayNumber;

        var dayOfYear = day;
        for (var m = 1; m < month; m++) dayOfYear += GregorianDaysInMonth(year, m);
        if (year > 9999)
            return new DateOnly(9999, 12, 31).DayNumber + DaysInGregorianYears(10000, year) + dayOfYear;
        // Counts backwards from 0001-01-01. For 31 December of year 0, a leap year of 366 days: 0
        // − (366 − 366 + 1) = −1, the day just before.
        return new DateOnly(1, 1, 1).DayNumber
            - (DaysInGregorianYears(year, 1) - dayOfYear + 1L);
    }

    /// <summary>
    /// Counts the days in years from fromYear up to but not including toYearExclusive: 365 per year
    /// plus one per leap year.
    /// </summary>
    private static long DaysInGregorianYears(int fromYear, int toYearExclusive)
    {
        if (toYearExclusive <= fromYear) return 0;
        return (toYearExclusive - (long)fromYear) * 365 + CountLeaps(fromYear, toYearExclusive - 1);
    }

    /// <summary>
    /// Counts leap years in the inclusive range by inclusion and exclusion: multiples of 4, minus
    /// multiples of 100, plus multiples of 400.
    /// </summary>
    private static long CountLeaps(int fromYear, int toYear)
    {
        if (toYear < fromYear) return 0;
        return MultiplesThrough(toYear, 4) - MultiplesThrough(fromYear - 1, 4)
             - (MultiplesThrough(toYear, 100) - MultiplesThrough(fromYear - 1, 100))
             + (MultiplesThrough(toYear, 400) - MultiplesThrough(fromYear - 1, 400));
    }

    // Floor division for negative years.
    private static long MultiplesThrough(int year, int divisor)
    {
        // C# division truncates toward zero, so a negative year that is not a multiple needs one
        // subtracted. For -1 and 4, truncation gives 0 but floor gives -1, which lets
        // CountLeaps(0, 0) count year 0 as a leap year.
        if (year >= 0) return year / divisor;
        var q = year / divisor;
        if (year % divisor != 0) q -= 1;
        return q;
    }

    /// <summary>Stable chronology bucket for lane grouping and collision checks.</summary>
    public static string BucketKey(StoryDate date)
    {
        // A day is keyed only when a month is also present. Parts are not zero-padded, so (1200,
        // 3, –) gives "m:1200-3".
        if (date.Day is > 0 && date.Month is > 0)
            return $"d:{date.Year.ToString(CultureInfo.InvariantCulture)}-{date.Month.Value.ToString(CultureInfo.InvariantCulture)}-{date.Day.Value.ToString(CultureInfo.InvariantCulture)}";
        if (date.Month is > 0)
            return $"m:{date.Year.ToString(CultureInfo.InvariantCulture)}-{date.Month.Value.ToString(CultureInfo.InvariantCulture)}";
        return $"y:{date.Year.ToString(CultureInfo.InvariantCulture)}";
    }

    public static string Format(StoryDate? date, SeriesCalendarSpec calendar)
    {
        if (date is null) return "";
        var year = FormatYear(date.Year, calendar.EpochLabel);
        // A missing or out-of-range month shows only the year, even if a day is set.
        if (date.Month is not { } month || month < 1 || month > calendar.Months.Count) return year;
        var monthName = calendar.Months[month - 1].Name;
        // With era "AE", (1200, 3, 14) on a Gregorian calendar gives "14 March 1200 AE".
        return date.Day is { } day and > 0
            ? $"{day.ToString(CultureInfo.InvariantCulture)} {monthName} {year}"
            : $"{monthName} {year}";
    }

    public static string FormatSpan(StoryDate? start, StoryDate? end, SeriesCalendarSpec calendar)
    {
        var a = Format(start, calendar);
        // An empty start hides the whole span, even when an end exists.
        if (string.IsNullOrWhiteSpace(a)) return "";
        var b = Format(end, calendar);
        // Text for a missing end, or end text identical to the start, collapses to a single date;
        // otherwise the two are joined with an en dash.
        return string.IsNullOrWhiteSpace(b) || string.Equals(a, b, StringComparison.Ordinal)
            ? a
            : $"{a} – {b}";
    }

    public static string FillWhenLabel(string? whenLabel, StoryDate? start, StoryDate? end, SeriesCalendarSpec calendar)
    {
        var authored = (whenLabel ?? "").Trim();
        // A non-blank authored label always wins over the generated span text.
        return authored.Length > 0 ? authored : FormatSpan(start, end, calendar);
    }

    public static SeriesCalendarDto ToDto(Guid seriesId, SeriesCalendarSpec spec)
        => new(
            seriesId,
            spec.Kind,
            spec.Title,
            string.IsNullOrWhiteSpace(spec.EpochLabel) ? null : spec.EpochLabel,
            spec.Note,
            spec.Months.Select(m => new CalendarMonthDto(m.Index, m.Name, m.ShortName, m.Days)).ToList());

    /// <summary>
    /// Goes through Normalise, so an incoming DTO gets its title defaulted, its months renumbered,
    /// and for the Gregorian kind its months replaced.
    /// </summary>
    public static SeriesCalendarSpec FromDto(SeriesCalendarDto calendar)
        => Normalise(
            calendar.Kind,
            calendar.Title,
            calendar.EpochLabel,
            calendar.Note,
            calendar.Months.Select(m => new CalendarMonthSpec(m.Index, m.Name, m.ShortName, m.Days)).ToList());

    private static int? Positive(int? value) => value is > 0 ? value : null;

    private static string ShortName(string name)
    {
        var short_ = name.Trim();
        // Names of three characters or fewer are kept whole; longer names keep their first three
        // characters.
        return short_.Length <= 3 ? short_ : short_[..3];
    }
}
