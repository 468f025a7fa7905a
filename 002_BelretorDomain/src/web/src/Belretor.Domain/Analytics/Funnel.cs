namespace Belretor.Domain;

/// <summary>The conversion funnel (plans §9.11 / §9.2.6): for one author, the UTC moment each
/// journey step was first reached (<c>signed_up</c> / <c>activated</c> / <c>onboarding_completed</c>
/// / <c>first_book</c> / <c>first_chapter</c> / <c>first_review</c> / <c>first_pulse</c>), <c>null</c>
/// when never reached. The rendering questions (how many steps they've cleared, the latest step
/// cleared) live here so the web <c>AuthorFunnel</c> widget reads them back instead of re-deriving
/// them in Razor.</summary>
public sealed record FunnelTimes(DateTimeOffset? SignedUpAt, DateTimeOffset? ActivatedAt, DateTimeOffset? OnboardingCompletedAt, DateTimeOffset? FirstBookAt, DateTimeOffset? FirstChapterAt, DateTimeOffset? FirstReviewAt, DateTimeOffset? FirstPulseAt)
{
    /// <summary>The UTC moment of the step <paramref name="kind"/>, or <c>null</c> (never reached /
    /// unknown kind). Reading-only.</summary>
    public DateTimeOffset? At(string kind) => kind switch
    {
        FunnelSteps.SignedUp => SignedUpAt,
        FunnelSteps.Activated => ActivatedAt,
        FunnelSteps.OnboardingCompleted => OnboardingCompletedAt,
        FunnelSteps.FirstBook => FirstBookAt,
        FunnelSteps.FirstChapter => FirstChapterAt,
        FunnelSteps.FirstReview => FirstReviewAt,
        FunnelSteps.FirstPulse => FirstPulseAt,
        _ => null,
    };

    /// <summary>How many steps of the journey this author has cleared — the tooltip's "N of M steps"
    /// numerator (the count of the steps actually reached, not the depth of the last one).
    /// Reading-only.</summary>
    public int CompletedCount => FunnelSteps.All.Count(step => At(step) is not null);

    /// <summary>The latest step this author has cleared, or <c>null</c> when they've cleared none —
    /// the tooltip's "last completed" name. Reading-only.</summary>
    public string? LastCompleted => FunnelSteps.All.LastOrDefault(step => At(step) is not null);
}

/// <summary>The funnel rows for a cohort (plans §9.11 / §9.2.7): one
/// <see cref="FunnelStepCount"/> per <see cref="FunnelSteps.All"/>, each carrying the shared
/// (not-per-row) denominator.</summary>
public static class FunnelAggregate
{
    public static IReadOnlyList<FunnelStepCount> Counts(IReadOnlyCollection<FunnelTimes> authors)
    {
        ArgumentNullException.ThrowIfNull(authors);
        var total = authors.Count;
        return FunnelSteps.All.Select(step => new FunnelStepCount(
            step,
            FunnelSteps.Label(step),
            authors.Count(author => author.At(step) is not null),
            total)).ToList();
    }
}

/// <summary>One funnel row (plans §9.11 / §9.2.7): <paramref name="Kind"/> is the
/// <see cref="FunnelSteps"/> stable string; <paramref name="Label"/> the author-facing name;
/// <paramref name="Reached"/> how many authors of the cohort reached this step;
/// <paramref name="Total"/> the cohort's author count (the same number on every row);
/// <see cref="Share"/> 0–100 (0 on an empty cohort).</summary>
public sealed record FunnelStepCount(string Kind, string Label, int Reached, int Total)
{
    public double Share => Total == 0 ? 0 : 100.0 * Reached / Total;
}
