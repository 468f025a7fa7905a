namespace Belretor.Domain;

/// <summary>Fixed, unique demo ids for the ops analytics scenarios — one per dev-database author
/// not already owned by another surface's seed sections, so the two never overlap on
/// <c>AuthorId</c>.</summary>
public static class OpsAnalyticsSeed
{
    /// <summary>The early-journey author: signed up, no later milestones and no work — the funnel's
    /// tail.</summary>
    public static readonly Guid EarlyAuthorId = Guid.Parse("22222222-2222-2222-2222-222222222222");

    /// <summary>The dropping-off author: a book/series/chapter, never pulsed.</summary>
    public static readonly Guid DroppingAuthorId = Guid.Parse("33333333-3333-3333-3333-333333333333");

    /// <summary>The cancelled author.</summary>
    public static readonly Guid CancelledAuthorId = Guid.Parse("44444444-4444-4444-4444-444444444444");

    /// <summary>The dropping author's one series.</summary>
    public static readonly Guid DroppingSeriesId = Guid.Parse("33333333-3333-3333-3333-333333333301");

    /// <summary>The dropping author's one book.</summary>
    public static readonly Guid DroppingBookId = Guid.Parse("33333333-3333-3333-3333-333333333302");

    /// <summary>The dropping author's one chapter.</summary>
    public static readonly Guid DroppingChapterId = Guid.Parse("33333333-3333-3333-3333-333333333303");

    /// <summary>The cancelled author's <c>author_cancellations</c> row.</summary>
    public static readonly Guid CancellationId = Guid.Parse("55555555-5555-5555-5555-555555555555");
    public static readonly Guid CancelSurveyId = Guid.Parse("66666666-6666-6666-6666-666666666666");
    public static readonly Guid CloseSurveyId = Guid.Parse("77777777-7777-7777-7777-777777777777");
}
