namespace Belretor.Domain;

/// <summary>
/// Classifies Stripe billing signals for the cancellation ledger.
///
/// A scheduled cancellation is <c>cancel_at_period_end</c> on a subscription
/// that has not ended. Deletion, or a canceled, unpaid or incomplete_expired
/// status, ends it (<see cref="CancellationKinds.Ended"/>).
/// </summary>
public static class CancellationSignals
{
    /// <summary>
    /// An ended subscription is never reported as scheduled, even if its period-end flag is still
    /// set.
    /// </summary>
    public static bool IsScheduled(bool cancelAtPeriodEnd, bool ended)
        => cancelAtPeriodEnd && !ended;

    public static bool IsEnded(string? type, string? status)
    {
        // A deletion counts as ended whatever status it carries.
        if (string.Equals(type, BillingWebhookRules.SubscriptionDeleted, StringComparison.Ordinal))
            return true;
        // A null status or any other status means not ended.
        return status == "canceled"
            || status == "unpaid"
            || status == "incomplete_expired";
    }

    /// <summary>Ledger kind for an observed transition.</summary>
    public static string Kind(bool cancelAtPeriodEnd, bool ended, bool kept)
    {
        // Kept outranks ended.
        if (kept)
            return CancellationKinds.Kept;
        if (ended)
            return CancellationKinds.Ended;
        // With no period-end flag, nothing is pending, which reads as kept.
        return cancelAtPeriodEnd
            ? CancellationKinds.Scheduled
            : CancellationKinds.Kept;
    }
}
