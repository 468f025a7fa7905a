/*
 * Carries subscription-ending events for an ops view, each with the author's name and email where
 * known, the plan, period dates and the billing identifiers of the subscription; Total is carried
 * separately from the items.
 */
namespace Belretor.Domain.Contracts;

public sealed class OpsCancellationListDto
{
    public IReadOnlyList<OpsCancellationDto> Items { get; init; } = [];
    public int Total { get; init; }
}

/// <summary>One subscription-ending event with user context.</summary>
public sealed class OpsCancellationDto
{
    public Guid Id { get; init; }
    /// <summary>
    /// Nullable, so an event can exist with no linked user; AccountExists is reported as its own
    /// flag.
    /// </summary>
    public Guid? UserId { get; init; }
    public string? AuthorName { get; init; }
    public string? AuthorEmail { get; init; }
    public required string Kind { get; init; }
    public required string Status { get; init; }
    public bool CancelAtPeriodEnd { get; init; }
    public DateTimeOffset? CanceledAt { get; init; }
    public DateTimeOffset? PeriodEnd { get; init; }
    public string? Plan { get; init; }
    public bool AccountExists { get; init; }
    public string? StripeCustomerId { get; init; }
    public string? StripeSubscriptionId { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}
