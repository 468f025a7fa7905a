namespace Belretor.Domain;

public sealed record BillingChange(
    BillingChangeKind Kind,
    string EventId,
    string Type,
    Guid? AuthorId,
    string? CustomerId,
    string? SubscriptionId,
    string? Plan = null,
    bool Paused = false,
    int ExtraCredits = 0,
    string Summary = "",
    DateTimeOffset? CreditsPeriodStart = null,
    bool InitialSubscriptionPeriod = false,
    bool CancelAtPeriodEnd = false,
    DateTimeOffset? PeriodEnd = null,
    DateTimeOffset? CanceledAt = null,
    string? SubscriptionStatus = null,
    DateTimeOffset? SubscriptionCreatedAt = null,
    string? PreviousSubscriptionId = null,
    DateTimeOffset? OccurredAt = null)
{
    public static BillingChange Ignore(string eventId, string type) => new(
        BillingChangeKind.Ignore, eventId, type,
        null, null, null, null, false, 0, "");

    /// <summary>The subscription is gone and the author back on the free plan.</summary>
    public bool Ended => Kind == BillingChangeKind.Subscription && !AuthorPlans.IsPaid(Plan);

    /// <summary>The subscription is set to cancel at period end or has ended outright.</summary>
    public bool SignalsCancellation => Kind == BillingChangeKind.Subscription && (CancelAtPeriodEnd || Ended);
}
