using Belretor.Domain.Contracts;

namespace Belretor.Domain;

/// <summary>Gap-filling of daily/hourly series so a provider returns one ordered point per bucket
/// over the requested range for the operations charts (plans §9.11): a raw <c>GROUP BY</c> skips
/// empty buckets, hiding the emptiness the chart exists to show. The fill loop is
/// provider-agnostic, so every chart read returns identical shapes.</summary>
public static class OpsChartSeries
{
    /// <summary>Every day from <paramref name="from"/> to <paramref name="to"/> (inclusive, swapped if
    /// reversed), ascending, missing days 0.</summary>
    public static IReadOnlyList<(DateOnly Day, long Value)> FillDays(DateOnly from, DateOnly to,
        IReadOnlyDictionary<DateOnly, long> values)
    {
        if (to < from)
        {
            (from, to) = (to, from);
        }

        var points = new List<(DateOnly, long)>(to.DayNumber - from.DayNumber + 1);
        for (var day = from; day <= to; day = day.AddDays(1))
        {
            points.Add((day, values.GetValueOrDefault(day)));
        }

        return points;
    }

    /// <summary>Every hour from <paramref name="from"/> to <paramref name="to"/> (each truncated to the
    /// UTC-hour grain first, inclusive, swapped if reversed), ascending, missing hours 0. The
    /// <c>values</c> keys are the column values already truncated to the hour
    /// (<see cref="EngagementRules.TruncateHourUtc"/>).</summary>
    public static IReadOnlyList<(DateTimeOffset Hour, long Value)> FillHours(DateTimeOffset from, DateTimeOffset to,
        IReadOnlyDictionary<DateTimeOffset, long> values)
    {
        from = EngagementRules.TruncateHourUtc(from);
        to = EngagementRules.TruncateHourUtc(to);
        if (to < from)
        {
            (from, to) = (to, from);
        }

        var points = new List<(DateTimeOffset, long)>((int)(to - from).TotalHours + 1);
        for (var hour = from; hour <= to; hour = hour.AddHours(1))
        {
            points.Add((hour, values.GetValueOrDefault(hour)));
        }

        return points;
    }

    /// <summary>The filled daily series as wire points (per-day buckets carry a null
    /// <see cref="OpsChartPointDto.Hour"/>).</summary>
    public static IReadOnlyList<OpsChartPointDto> ToDailyChart(DateOnly from, DateOnly to,
        IReadOnlyDictionary<DateOnly, long> values) =>
        FillDays(from, to, values)
            .Select(point => new OpsChartPointDto { Day = point.Day, Value = point.Value })
            .ToList();

    /// <summary>The filled hourly series as wire points (<see cref="OpsChartPointDto.Day"/> is the
    /// bucket's UTC date).</summary>
    public static IReadOnlyList<OpsChartPointDto> ToHourlyChart(DateTimeOffset from, DateTimeOffset to,
        IReadOnlyDictionary<DateTimeOffset, long> values) =>
        FillHours(from, to, values)
            .Select(point => new OpsChartPointDto
            {
                Day = DateOnly.FromDateTime(point.Hour.UtcDateTime),
                Hour = point.Hour,
                Value = point.Value,
            })
            .ToList();

    /// <summary>Today's UTC date.</summary>
    public static DateOnly TodayUtc() => DateOnly.FromDateTime(DateTime.UtcNow);

    /// <summary>The UTC date <paramref name="days"/> ago INCLUSIVE of today — "the last 30 days" is
    /// <c>DaysAgoUtc(30)</c> … <c>TodayUtc()</c> (29 full days plus today).</summary>
    public static DateOnly DaysAgoUtc(int days) => TodayUtc().AddDays(-Math.Abs(days) + 1);
}
