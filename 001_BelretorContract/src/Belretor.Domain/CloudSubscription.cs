/*
 * Immutable snapshot of an author's cloud subscription, with a check for whether sync is allowed.
 */
namespace Belretor.Domain;

public sealed record CloudSubscription(Guid AuthorId, string CustomerId, string SubscriptionId, string Status, bool Paused, bool CancelAtPeriodEnd, DateTimeOffset? PeriodEnd, DateTimeOffset ObservedAt)
{
    public CloudSubscription() : this(Guid.Empty, "", "", "none", false, false, null, default) { }

    /// <summary>
    /// A null PeriodEnd makes the comparison false, so sync is refused.
    /// </summary>
    public bool CanSync(DateTimeOffset now) => Status == "active" && !Paused && PeriodEnd > now;
}
