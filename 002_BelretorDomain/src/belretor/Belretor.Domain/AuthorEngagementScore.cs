namespace Belretor.Domain;

/// <summary>
/// Each author's own engagement, measured against their own earlier fortnights.
///
/// <para>Simple, stable and easy to explain, on purpose. Activity counts for 70 points and recency
/// for 30. A drop is judged against the author's OWN baseline, never a fixed bar, because a 30-day
/// author and a one-week author live at very different levels and a universal threshold would flag
/// one of them every day.</para>
///
/// <para>The breakdown is returned so a surface can show its arithmetic and never the bare number
/// alone.</para>
/// </summary>
public static class AuthorEngagementScore
{
    /// <summary>Days held up against the author's own window of the same length.</summary>
    public const int WindowDays = 14;

    // Points, out of 100. Recency carries the largest single share.
    public const int RecencyMax = 30;
    public const int ActiveMax = 25;
    public const int WritingMax = 25;
    public const int FeatureMax = 20;
    public const int ScoreMax = 100;

    // Dropping needs a real drop against a real starting point. Without both, a brand-new author with
    // a score of 12 would be "dropping", which is plausible and useless.
    public const int DropDelta = 15;
    public const int DropBaselineFloor = 20;      // baseline at least this high
    public const int QuietBaselineFloor = 30;     // baseline at least this high...
    public const int QuietCurrentCeiling = 20;    // ...and has gone quiet

    /// <summary>The recognised kinds of tracked activity. Another is added as one constant.</summary>
    public const string ActivitySession = "session";
    public const string ActivityWrite = "write";
    public const string ActivityFeature = "feature";

    /// <summary>
    /// Score an author from their activity in two comparable windows.
    ///
    /// <para>The caller supplies the windows rather than this pulling from a database, so the rule can
    /// be shown against fixed dates and exercised without anything being mocked.</para>
    /// </summary>
    public static Breakdown Score(Window current, Window previous)
    {
        ArgumentNullException.ThrowIfNull(current); ArgumentNullException.ThrowIfNull(previous);
        var recency = RecencyPoints(current.DaysSinceLastActivity);
        var active  = Scale(current.ActiveDays,  7,  ActiveMax);
        var writing = Scale(current.WriteDays,   5,  WritingMax);
        var feature = Scale(current.FeatureDays, 3,  FeatureMax);
        var score   = recency + active + writing + feature;

        var oldRecency = RecencyPoints(ShiftRecency(previous.DaysSinceLastActivity));
        var baseline = oldRecency + Scale(previous.ActiveDays, 7, ActiveMax)
            + Scale(previous.WriteDays, 5, WritingMax) + Scale(previous.FeatureDays, 3, FeatureMax);

        return new Breakdown(recency, active, writing, feature, score, baseline,
            IsDropping(score, baseline), current, previous);
    }

    /// <summary>
    /// True when engagement has visibly fallen against the author's own earlier self.
    /// </summary>
    public static bool IsDropping(int current, int baseline) =>
        (baseline >= DropBaselineFloor && current <= baseline - DropDelta)
        || (baseline >= QuietBaselineFloor && current < QuietCurrentCeiling);

    /// <summary>
    /// Points for how recently the author was last around, out of <see cref="RecencyMax"/>.
    /// Null means no activity at all, which is the strongest "quiet" signal.
    /// </summary>
    public static int RecencyPoints(int? daysSinceLast) => daysSinceLast switch
    {
        null => 0,
        <= 0 => RecencyMax,
        <= 2 => 24,
        <= 6 => 16,
        <= 13 => 8,
        _ => 0,
    };

    /// <summary>
    /// Linear up to <paramref name="fullAt"/> days, then capped, so weeks of solid work cannot be
    /// outscored by a burst of automatic saves. Never negative, so activity can only ever help.
    /// </summary>
    public static int Scale(int days, int fullAt, int max)
    {
        if (days <= 0 || fullAt <= 0) return 0;
        return Math.Min(max, days * max / fullAt);
    }

    /// <summary>
    /// Build a window from days of activity, counting only those that fall inside it. The last
    /// activity is taken from any day up to the window's end.
    /// </summary>
    public static Window FromDays(IReadOnlyCollection<ActivityDay> days, DateOnly fromInclusive, DateOnly toInclusive, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(days);
        var inWindow = days.Where(day => day.Day >= fromInclusive && day.Day <= toInclusive).ToList();
        var lastSeen = days.Where(day => day.Day <= toInclusive && day.HasAny).Select(day => (DateOnly?)day.Day)
            .DefaultIfEmpty().Max();
        int? since = lastSeen is null ? null : today.DayNumber - lastSeen.Value.DayNumber;

        return new Window(
            ActiveDays:  inWindow.Count(day => day.HasAny),
            WriteDays:   inWindow.Count(day => day.Writes > 0),
            FeatureDays: inWindow.Count(day => day.Features > 0),
            DaysSinceLastActivity: since);
    }

    /// <summary>
    /// The two windows a score is judged across, measured in days before today: the current fortnight
    /// and the one just before it, so they do not overlap.
    /// </summary>
    public static (DateOnly From, DateOnly To, DateOnly PreviousFrom, DateOnly PreviousTo) Windows(DateOnly today)
    {
        var to = today;
        var from = today.AddDays(-(WindowDays - 1));
        var previousTo = from.AddDays(-1);
        var previousFrom = previousTo.AddDays(-(WindowDays - 1));
        return (from, to, previousFrom, previousTo);
    }

    /// <summary>
    /// The recency used for the previous window, passed through unchanged. Stated here rather than
    /// hidden inside the recency call.
    /// </summary>
    private static int? ShiftRecency(int? daysSinceLastInPreviousWindow) =>
        daysSinceLastInPreviousWindow;

    /// <summary>
    /// One window's activity, reduced to the four signals the score uses. Written alongside their
    /// meaning rather than as a pile of numbers:
    ///
    /// <para><b><see cref="ActiveDays"/></b> - days with ANY tracked activity.<br/>
    /// <b><see cref="WriteDays"/></b> - days with at least one write.<br/>
    /// <b><see cref="FeatureDays"/></b> - days with at least one feature event.<br/>
    /// <b><see cref="DaysSinceLastActivity"/></b> - whole days between now and the last activity, or
    /// <c>null</c> when there is none.</para>
    /// </summary>
    public sealed record Window(int ActiveDays, int WriteDays, int FeatureDays, int? DaysSinceLastActivity)
    {
        public static Window Empty { get; } = new Window(0, 0, 0, null);
    }

    /// <summary>
    /// A score and every part that makes it up, so it can be shown properly rather than as a bare
    /// number.
    ///
    /// <para><b><see cref="Recency"/></b>, <b><see cref="Active"/></b>, <b><see cref="Writing"/></b>,
    /// <b><see cref="Features"/></b> - the points each signal contributed, out of their own maximum
    /// (<see cref="RecencyMax"/>, <see cref="ActiveMax"/>, <see cref="WritingMax"/>,
    /// <see cref="FeatureMax"/>).<br/>
    /// <b><see cref="Score"/></b> - the current fortnight's total, out of <see cref="ScoreMax"/>.<br/>
    /// <b><see cref="Baseline"/></b> - the same score computed over the previous fortnight, for the
    /// same author: what "dropping" is judged against.<br/>
    /// <b><see cref="Dropping"/></b> - true when engagement has visibly fallen against that baseline;
    /// see <see cref="IsDropping"/> for the thresholds.<br/>
    /// <b><see cref="Current"/></b> / <b><see cref="Previous"/></b> - the windows behind each score,
    /// so the arithmetic can be followed.<br/>
    /// <b><see cref="Formula"/></b> - the same arithmetic written out as words, ready to show.</para>
    /// </summary>
    public sealed record Breakdown(
        int Recency, int Active, int Writing, int Features,
        int Score, int Baseline, bool Dropping,
        Window Current, Window Previous)
    {
        public string Formula =>
            $"Recency {Recency}/{RecencyMax} + active days {Active}/{ActiveMax} + writing {Writing}/{WritingMax} + "
            + $"features {Features}/{FeatureMax} = {Score}/{ScoreMax}. "
            + $"Baseline (previous {WindowDays} days) {Baseline}. " +
            (Dropping ? "Flagged dropping against that author's own baseline." : "Not flagged.");
    }

    /// <summary>
    /// One day of an author's own activity - the input the score is built from. The caller groups raw
    /// activity into days; this type only says what a day carries.
    /// </summary>
    /// <param name="Day">The calendar day, in the author's own frame of reference.</param>
    /// <param name="Sessions">Number of sessions on that day.</param>
    /// <param name="Writes">Number of writes on that day.</param>
    /// <param name="Features">Number of feature events on that day.</param>
    public readonly record struct ActivityDay(DateOnly Day, int Sessions, int Writes, int Features)
    {
        public bool HasAny => Sessions > 0 || Writes > 0 || Features > 0;
    }
}
