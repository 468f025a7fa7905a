/*
 * Maps the fields of Stripe checkout, subscription and invoice webhook events onto BillingChange
 * records of kind Credits, Subscription or PeriodReset, or onto BillingChange.Ignore when the
 * event must not change billing. IsTracked decides which event types reach these builders at all.
 * Credit-pack awards get an idempotency key derived from the checkout session, and CreditSessionId
 * reverses that key, so repeated events for one session collapse to one award. Every member is
 * static and pure, with no shared state.
 */
namespace Belretor.Domain;

/// <summary>Normalises Stripe webhook objects into domain <see cref="BillingChange"/> (paths + mutations).</summary>
public static class BillingWebhookRules
{
    /// <summary>
    /// Event type strings are matched ordinally, so case must match Stripe's exactly.
    /// </summary>
    public const string CheckoutCompleted = "checkout.session.completed";
    public const string CheckoutAsyncSucceeded = "checkout.session.async_payment_succeeded";
    public const string CheckoutAsyncFailed = "checkout.session.async_payment_failed";
    public const string SubscriptionUpdated = "customer.subscription.updated";
    public const string SubscriptionDeleted = "customer.subscription.deleted";
    public const string InvoicePaid = "invoice.paid";
    public const string InvoicePaymentFailed = "invoice.payment_failed";

    /// <summary>
    /// Prefixes of the idempotency keys built below; CreditSessionId accepts both the current and
    /// the legacy form.
    /// </summary>
    public const string CreditAwardPrefix = "checkout.credits:";
    public const string LegacyCheckoutSessionPrefix = "checkout.session:";

    /// <summary>False for order-only events and acknowledged customer.* traffic — those stay 200 without a billing mutation.</summary>
    public static bool IsTracked(string type) => type switch
    {
        CheckoutCompleted
        or CheckoutAsyncSucceeded
        or CheckoutAsyncFailed
        or SubscriptionUpdated
        or SubscriptionDeleted
        or "customer.subscription.created"
        or "customer.subscription.resumed"
        or InvoicePaid
        or InvoicePaymentFailed
        or "customer.subscription.paused" => true,
        _ => false
    };

    /// <summary>Stripe treats <c>paid</c> and <c>no_payment_required</c> as fulfillable; only the async-failed / unpaid path stops delivery.</summary>
    public static bool CheckoutIsPaid(string? paymentStatus)
        => paymentStatus != "unpaid";

    /// <summary>One credited delivery per Stripe Checkout Session (pack or licence), regardless of concurrent event ids.</summary>
    public static string CreditAwardEventId(string? sessionId, string fallbackEventId)
    {
        // Example: sessionId " cs_1 " gives "checkout.credits:cs_1"; a null or blank session falls
        // back to the event's own id, so the award is then deduplicated per event rather than per
        // session.
        var sid = (sessionId ?? "").Trim();
        return sid.Length == 0 ? fallbackEventId : CreditAwardPrefix + sid;
    }

    /// <summary>
    /// Unlike CreditAwardEventId there is no null handling here, so sessionId must be non-null.
    /// </summary>
    public static string LegacyCheckoutSessionEventId(string sessionId)
        => LegacyCheckoutSessionPrefix + sessionId.Trim();

    public static string? CreditSessionId(string? eventId)
    {
        // The current prefix is tried before the legacy one. "checkout.session:cs_9" yields
        // "cs_9", a bare prefix yields an empty string, and any other id, such as a plain Stripe
        // event id, yields null.
        var e = (eventId ?? "").Trim();
        if (e.StartsWith(CreditAwardPrefix, StringComparison.Ordinal))
            return e[CreditAwardPrefix.Length..];
        if (e.StartsWith(LegacyCheckoutSessionPrefix, StringComparison.Ordinal))
            return e[LegacyCheckoutSessionPrefix.Length..];
        return null;
    }

    public static BillingChange FromPeriodReset(
        string eventId,
        string type,
        string authorId,
        string? customerId,
        string? subscriptionId,
        DateTimeOffset? periodStart = null,
        bool initialSubscriptionPeriod = false)
    {
        // Refuse a reset with no subscription or no real period start: manual
        // Stripe draft invoices commonly have period_start=0, so they must
        // remain harmless no-ops.
        if (string.IsNullOrWhiteSpace(subscriptionId)
            || periodStart is null
            || periodStart <= DateTimeOffset.UnixEpoch)
        {
            return BillingChange.Ignore(eventId, type);
        }

        // A missing or unparseable author does not block a reset here; it only leaves the author
        // null, whereas FromCheckout ignores the event in that case.
        Guid? parsedAuthor = Guid.TryParse(authorId, out var a) && a != Guid.Empty ? a : null;
        return new BillingChange(
            BillingChangeKind.PeriodReset,
            eventId, type, parsedAuthor,
            NullIfEmpty(customerId),
            NullIfEmpty(subscriptionId),
            Summary: "Plan credits period reset",
            CreditsPeriodStart: periodStart,
            InitialSubscriptionPeriod: initialSubscriptionPeriod);
    }

    /// <summary>Checkout completion → adopt paid plan OR award a credit pack.</summary>
    public static BillingChange FromCheckout(
        string eventId,
        string type,
        string? mode,
        string? paymentStatus,
        string? authorId,
        string? kind,
        string? plan,
        string? lookupKey,
        string? customerId,
        string? subscriptionId,
        string? sessionId = null,
        string? priceId = null)
    {
        // A null payment status counts as paid, because CheckoutIsPaid rejects only the literal
        // "unpaid".
        if (string.Equals(type, CheckoutAsyncFailed, StringComparison.Ordinal) || !CheckoutIsPaid(paymentStatus))
            return BillingChange.Ignore(eventId, type);

        // A checkout is applied only when it names a real, non-empty author Guid.
        if (!Guid.TryParse(authorId, out var author) || author == Guid.Empty)
            return BillingChange.Ignore(eventId, type);

        // Any one of these four signals makes the session a credit pack. This test runs before the
        // plan lookup, so a payment-mode session never adopts a plan.
        if (string.Equals(kind, "credits", StringComparison.Ordinal)
            || string.Equals(mode, "payment", StringComparison.OrdinalIgnoreCase)
            || string.Equals(lookupKey, "belretor_credits_1000", StringComparison.Ordinal)
            || BillingCatalog.IsCurrentCreditPackPrice(priceId))
        {
            // The credit amount always comes from the catalog, never from event data. The id is
            // swapped for the session-based key, so a completed event and a later
            // async_payment_succeeded for the same session share one key.
            var credits = BillingCatalog.CreditPack.Credits;
            return new BillingChange(
                BillingChangeKind.Credits,
                CreditAwardEventId(sessionId, eventId),
                type,
                author,
                NullIfEmpty(customerId),
                NullIfEmpty(subscriptionId),
                ExtraCredits: credits,
                Summary: $"Credit pack +{credits:N0} for {author:D}");
        }

        // The plan derived from the price or lookup key wins over the plan metadata; an unpaid or
        // unrecognised result is ignored.
        var adoptedPlan = BillingCatalog.PlanFromStripeItem(lookupKey, priceId) ?? AuthorPlans.Normalise(plan);
        if (!AuthorPlans.IsPaid(adoptedPlan))
            return BillingChange.Ignore(eventId, type);

        return new BillingChange(
            BillingChangeKind.Subscription,
            eventId,
            type,
            author,
            NullIfEmpty(customerId),
            NullIfEmpty(subscriptionId),
            Plan: adoptedPlan,
            Summary: $"{AuthorPlans.DisplayName(adoptedPlan)} checkout for {author:D}");
    }

    public static BillingChange FromSubscription(
        string eventId,
        string type,
        string? status,
        bool paused,
        string? authorId,
        string? lookupKey,
        string? customerId,
        string? subscriptionId,
        string? priceId = null,
        bool cancelAtPeriodEnd = false,
        DateTimeOffset? periodEnd = null,
        DateTimeOffset? canceledAt = null)
    {
        // The author is optional here; changes can still be produced with a null author.
        var author = Guid.TryParse(authorId, out var a) && a != Guid.Empty ? (Guid?)a : null;
        var planFromLookup = BillingCatalog.PlanFromStripeItem(lookupKey, priceId);

        // In-flight subscriptions have no credit block yet — wait for active/paused.
        if (status == "incomplete")
            return BillingChange.Ignore(eventId, type);

        // The ended check overrides every pause signal, and a past_due status is treated as a
        // pause.
        var ended = CancellationSignals.IsEnded(type, status);
        var downgrade = status == "past_due";
        var shouldPause = (paused || downgrade || status == "paused") && !ended;

        if (ended)
        {
            // This is built before the paid-plan check and carries no Plan, so an ended
            // subscription with an unrecognised price still yields a change.
            return new BillingChange(
                BillingChangeKind.Subscription,
                eventId, type, author, NullIfEmpty(customerId), NullIfEmpty(subscriptionId),
                Summary: $"Subscription ended ({status})",
                CancelAtPeriodEnd: cancelAtPeriodEnd,
                PeriodEnd: periodEnd,
                CanceledAt: canceledAt,
                SubscriptionStatus: status);
        }

        // A live subscription whose price maps to no paid plan leaves billing untouched.
        if (!AuthorPlans.IsPaid(planFromLookup))
            return BillingChange.Ignore(eventId, type);

        // Precedence is past due, then the paused flag, then cancel-at-period-end, then the raw
        // status. For example, status "active" with cancelAtPeriodEnd set gives "<plan name>
        // cancels at period end".
        var headline = downgrade
            ? $"{AuthorPlans.DisplayName(planFromLookup)} past due"
            : paused
                ? $"{AuthorPlans.DisplayName(planFromLookup)} paused"
                : cancelAtPeriodEnd
                    ? $"{AuthorPlans.DisplayName(planFromLookup)} cancels at period end"
                    : $"{AuthorPlans.DisplayName(planFromLookup)} {status}";

        return new BillingChange(
            BillingChangeKind.Subscription,
            eventId, type, author, NullIfEmpty(customerId), NullIfEmpty(subscriptionId),
            Plan: planFromLookup,
            Paused: shouldPause && AuthorPlans.IsPaid(planFromLookup),
            Summary: headline,
            CancelAtPeriodEnd: cancelAtPeriodEnd,
            PeriodEnd: periodEnd,
            CanceledAt: canceledAt,
            SubscriptionStatus: status);
    }

    public static string EndedPlan(DateTimeOffset createdAt, DateTimeOffset now)
        => BillingCatalog.AfterPaidEnds(createdAt, now);

    /// <summary>
    /// Whitespace-only ids become null and all others are trimmed, so stored customer and
    /// subscription ids never carry stray spaces.
    /// </summary>
    private static string? NullIfEmpty(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
