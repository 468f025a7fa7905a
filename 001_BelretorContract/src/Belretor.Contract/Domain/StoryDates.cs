namespace Belretor.Domain;

/// <summary>
/// How precisely a date is known: a year alone, a year and month, or a full date.
///
/// <para>
/// Authors commonly do not know the day, so a date that demanded one would be a date nobody could
/// fill in. Keeping the precision lets a note say "100" without saying Month 1, Day 1.
/// </para>
/// </summary>
public static class StoryPrecisions
{
    public const string Year = "year";
    public const string Month = "month";
    public const string Day = "day";

    public static string Of(int year, int? month, int? day)
    {
        if (day is > 0) return Day;
        if (month is > 0) return Month;
        return Year;
    }
}

/// <summary>One month of an invented calendar, as a specialist draws it.</summary>
public sealed record CalendarMonthSpec(int Index, string Name, string ShortName, int Days);

/// <summary>
/// One calendar of a story world, as a specialist builds it from the document.
///
/// <para>
/// A <see cref="Kind"/> of <see cref="CalendarKinds.Gregorian"/> has no months: it reads as a plain
/// year, which is how most stories are dated.
/// </para>
/// </summary>
public sealed record SeriesCalendarSpec(
    string Kind,
    string Title,
    string EpochLabel,
    IReadOnlyList<CalendarMonthSpec> Months,
    string Note = "");
