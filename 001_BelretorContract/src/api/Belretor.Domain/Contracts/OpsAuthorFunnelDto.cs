namespace Belretor.Domain.Contracts;

/// <summary>
/// Per-author checklist: signup, activation, onboarding, first book / chapter / review,
/// and first pulse.
/// </summary>
public sealed class OpsAuthorFunnelDto
{
    public DateTimeOffset? SignedUpAt { get; init; }
    public DateTimeOffset? ActivatedAt { get; init; }
    public DateTimeOffset? OnboardingCompletedAt { get; init; }
    public DateTimeOffset? FirstBookAt { get; init; }
    public DateTimeOffset? FirstChapterAt { get; init; }
    public DateTimeOffset? FirstReviewAt { get; init; }
    public DateTimeOffset? FirstPulseAt { get; init; }

    /// <summary>How many of the stages are done.</summary>
    public int CompletedCount { get; init; }

    /// <summary>Short label for the last stage reached.</summary>
    public string? LastCompleted { get; init; }
}
