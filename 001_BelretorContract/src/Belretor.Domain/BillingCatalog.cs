namespace Belretor.Domain;

/// <summary>Stripe billing catalogue. The public monthly desk is the single Base plan.</summary>
/// <remarks>
/// Line items use stable lookup keys; PinnedPriceId supplies exact test- and live-mode price IDs.
/// </remarks>
public static class BillingCatalog
{
    public const string Currency = "gbp";
    public const string SubscriptionMonthly = "belretor_subscription";
    public const string BaseMonthly = "belretor_base_monthly";
    public const string IndieMonthly = "belretor_indie_monthly";
    public const string ProMonthly = "belretor_pro_monthly";
    public const string Credits1000 = "belretor_credits_1000";
    public const string MetadataAuthorId = "belretor_author_id";
    public const string MetadataKind = "belretor_kind";
    public const string MetadataPlan = "belretor_plan";
    public const string KindSubscription = "subscription";
    public const string KindCredits = "credits";
    public const string TestSubscriptionPriceId = "price_test_subscription_placeholder";
    public const string LiveSubscriptionPriceId = "price_live_subscription_placeholder";
    public const string TestCreditPackPriceId = "price_test_credit_pack_placeholder";
    public const string LiveCreditPackPriceId = "price_live_credit_pack_placeholder";

    /// <summary>Recurring subscription price for a plan; only Base is exposed on the web desk.</summary>
    public static BillingPrice? Subscription(string? plan)
    {
        var slug = AuthorPlans.Normalise(plan);
        return Subscriptions.FirstOrDefault(p => p.Plan == slug);
    }

    public static BillingPrice? ByLookupKey(string? lookupKey)
    {
        if (string.IsNullOrWhiteSpace(lookupKey))
            return null;
        return All.FirstOrDefault(p => string.Equals(p.LookupKey, lookupKey.Trim(), StringComparison.Ordinal));
    }

    /// <summary>Exact test/live Stripe price IDs; null gives deterministic lookup-key resolution.</summary>
    public static string? PinnedPriceId(BillingPrice price, string? mode)
    {
        var live = string.Equals(mode, "live", StringComparison.OrdinalIgnoreCase);
        var test = string.Equals(mode, "test", StringComparison.OrdinalIgnoreCase);
        if (!live && !test)
            return null;
        if (string.Equals(price.LookupKey, SubscriptionMonthly, StringComparison.Ordinal))
            return live ? LiveSubscriptionPriceId : TestSubscriptionPriceId;
        if (string.Equals(price.LookupKey, Credits1000, StringComparison.Ordinal))
            return live ? LiveCreditPackPriceId : TestCreditPackPriceId;
        return null;
    }

    public static bool IsCurrentSubscriptionPrice(string? priceId) =>
        string.Equals(priceId, TestSubscriptionPriceId, StringComparison.Ordinal) ||
        string.Equals(priceId, LiveSubscriptionPriceId, StringComparison.Ordinal);

    public static bool IsCurrentCreditPackPrice(string? priceId) =>
        string.Equals(priceId, TestCreditPackPriceId, StringComparison.Ordinal) ||
        string.Equals(priceId, LiveCreditPackPriceId, StringComparison.Ordinal);

    /// <summary>Author plan implied by a recurring subscription price lookup key.</summary>
    public static string? PlanFromLookupKey(string? lookupKey)
    {
        if (string.IsNullOrWhiteSpace(lookupKey))
            return null;
        var k = lookupKey.Trim();
        // Existing subscriptions may carry a retired monthly lookup key after a
        // price migration; the webhook has already matched by Stripe subscription
        // id and retains that authority. New checkouts use the Base-only catalog.
        if (string.Equals(k, SubscriptionMonthly, StringComparison.Ordinal) ||
            string.Equals(k, BaseMonthly, StringComparison.Ordinal) ||
            string.Equals(k, IndieMonthly, StringComparison.Ordinal) ||
            string.Equals(k, ProMonthly, StringComparison.Ordinal))
            return AuthorPlans.Base;
        return null;
    }

    /// <summary>
    /// Exact current Stripe price ID first, lookup key second. Unknown live price IDs
    /// intentionally resolve to null so webhooks cannot improvise a paid entitlement.
    /// </summary>
    public static string? PlanFromStripeItem(string? lookupKey, string? priceId)
    {
        if (IsCurrentSubscriptionPrice(priceId))
            return AuthorPlans.Base;
        return PlanFromLookupKey(lookupKey);
    }

    /// <summary>True for the retired monthly Base/Indie/Pro lookup keys (not the current desk catalogue).</summary>
    public static bool IsLegacySubscriptionKey(string? lookupKey) =>
        string.Equals(lookupKey?.Trim(), BaseMonthly, StringComparison.Ordinal) ||
        string.Equals(lookupKey?.Trim(), IndieMonthly, StringComparison.Ordinal) ||
        string.Equals(lookupKey?.Trim(), ProMonthly, StringComparison.Ordinal);

    /// <summary>
    /// Accept the exact Stripe Base price IDs, or a lookup-key line at the Base price.
    /// Stripe Checkout may expose either an ID or a resolved amount; either is authoritative.
    /// </summary>
    public static bool ChargesStandardSubscription(string? lookupKey, long? amountPence, string? priceId = null)
    {
        if (IsCurrentSubscriptionPrice(priceId))
            return amountPence is not > 0 || amountPence == Base.UnitAmountPence;
        if (!string.Equals(lookupKey?.Trim(), SubscriptionMonthly, StringComparison.Ordinal))
            return false;
        return amountPence is not > 0 || amountPence == Base.UnitAmountPence;
    }

    /// <summary>Stripe amounts are whole pence.</summary>
    public static long Pence(decimal gbp) =>
        (long)decimal.Round(gbp * 100m, 0, MidpointRounding.AwayFromZero);

    /// <summary>Card-backed plans end to Free; manual access stays with the Free floor.</summary>
    public static string AfterPaidEnds(DateTimeOffset createdAt, DateTimeOffset now) =>
        AuthorPlans.Free;

    public static BillingPrice Base { get; } = new(
        Plan: AuthorPlans.Base,
        LookupKey: SubscriptionMonthly,
        ProductName: "Belretor",
        Description: string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{DeskPricing.Base.IncludedCredits:N0} AI credits each month on the fiction desk."),
        Gbp: DeskPricing.Base.MonthlyGbp,
        Recurring: true,
        Credits: DeskPricing.Base.IncludedCredits);

    public static BillingPrice CreditPack { get; } = new(
        Plan: "credits",
        LookupKey: Credits1000,
        ProductName: "Belretor credit pack",
        Description: string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{DeskPricing.CreditPacks[0].Credits:N0} extra AI credits. Unused pack credits stay when the monthly pot refills."),
        Gbp: 3.99m,
        Recurring: false,
        Credits: DeskPricing.CreditPacks[0].Credits);

    public static IReadOnlyList<BillingPrice> Subscriptions { get; } = [Base];
    public static IReadOnlyList<BillingPrice> All { get; } = [Base, CreditPack];
}

/// <summary>One sellable unit in the Stripe catalogue.</summary>
public sealed record BillingPrice(
    string Plan,
    string LookupKey,
    string ProductName,
    string Description,
    decimal Gbp,
    bool Recurring,
    int Credits)
{
    public long UnitAmountPence => BillingCatalog.Pence(Gbp);
}
