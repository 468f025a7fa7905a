/*
 * Works out the plan page's labels, path states and eligibility from a stored plan string, a
 * target DeskPlan, and flags for paused and configured billing. Normalising and paid checks go
 * through AuthorPlans. IsCurrent is the shared test for which card matches, and Kicker,
 * ActionLabel, PathState and CanChoose all depend on it. OnEarlierPrice is defined as the paid
 * case that OnStandardSubscription rejects. No state is kept between calls.
 */
namespace Belretor.Domain;

/// <summary>
/// How a desk moves between price plans, as a fact about the current plan.
///
/// This helper does not own billing state. The current plan comes from the Belretor
/// server, and a paid change goes through Stripe Checkout only where the shell has
/// configured that.
/// </summary>
public static class DeskPlanPath
{
    /// <summary>What the single paid price is.</summary>
    public static DeskPlan? RecommendedNext(string currentPlan)
    {
        // A stored plan that AuthorPlans does not count as paid gets Base as its next step; a paid
        // plan gets null.
        if (!AuthorPlans.IsPaid(currentPlan))
        {
            return DeskPricing.Base;
        }

        return null;
    }

    public static bool IsCurrent(DeskPlan target, string currentPlan)
    {
        var cur = AuthorPlans.Normalise(currentPlan);
        // Only the Trial and Base kinds can be current. A target of Indie or Pro kind returns
        // false even when the stored plan is "indie" or "pro".
        return target.Kind switch
        {
            PlanKind.Trial => cur == "trial",
            PlanKind.Base => cur == "base",
            _ => false,
        };
    }

    /// <summary>A paid desk still on billing_default, or a known paid lookup key.</summary>
    /// Older Indie and Pro prices pass their lookup key or amount from Belretor.
    public static bool OnStandardSubscription(string storedPlan, string? lookupKey, long? amountPence, string? priceId = null)
    {
        // The checks run in this order: a recognised current price id decides the result on its
        // own; otherwise a legacy lookup key returns false before the amount is read; a positive
        // amount is passed on; and any other amount is passed as null.
        if (!AuthorPlans.IsPaid(storedPlan))
        {
            return false;
        }

        if (BillingCatalog.IsCurrentSubscriptionPrice(priceId))
        {
            return BillingCatalog.ChargesStandardSubscription(lookupKey, amountPence, priceId);
        }

        if (BillingCatalog.IsLegacySubscriptionKey(lookupKey))
        {
            return false;
        }

        // The pattern matches only non-null values above zero, so 0, negative and null amounts all
        // reach the final call with no amount.
        if (amountPence is > 0)
        {
            return BillingCatalog.ChargesStandardSubscription(lookupKey, amountPence, priceId);
        }

        return BillingCatalog.ChargesStandardSubscription(lookupKey, null, priceId);
    }

    public static bool OnEarlierPrice(string storedPlan, string? lookupKey, long? amountPence, string? priceId = null)
    {
        // With neither a key nor a price id there is nothing to compare, so the desk is not
        // reported as being on an earlier price.
        if (string.IsNullOrWhiteSpace(lookupKey) && string.IsNullOrWhiteSpace(priceId))
        {
            return false;
        }

        return AuthorPlans.IsPaid(storedPlan) && !OnStandardSubscription(storedPlan, lookupKey, amountPence, priceId);
    }

    public static string PreviousSubscriptionName(string storedPlan, string? lookupKey)
    {
        // The stored plan is checked before the lookup key, so a stored "indie" plan reads Indie
        // even when the key names the pro price.
        if (AuthorPlans.Normalise(storedPlan) == "indie"
            || string.Equals(lookupKey?.Trim(), "belretor_indie_monthly", StringComparison.Ordinal))
        {
            return "Indie";
        }

        if (AuthorPlans.Normalise(storedPlan) == "pro"
            || string.Equals(lookupKey?.Trim(), "belretor_pro_monthly", StringComparison.Ordinal))
        {
            return "Pro";
        }

        return "Previous subscription";
    }

    public static bool CanChoose(DeskPlan target, string currentPlan, bool paused, bool configured)
    {
        // Trial targets and unconfigured billing can never be chosen. The current paid plan can be
        // chosen only while paused, which is how resuming is offered.
        if (!target.IsPaid || !configured)
        {
            return false;
        }

        return !IsCurrent(target, currentPlan) || paused;
    }

    /// <summary>The text under a plan's name.</summary>
    public static string Kicker(DeskPlan target, string currentPlan, bool paused)
    {
        if (IsCurrent(target, currentPlan))
        {
            return paused ? "Paused" : "Current";
        }

        if (target.Kind == PlanKind.Trial)
        {
            // A trial card that is not current reads "Ended" once the stored plan normalises to
            // "free".
            return AuthorPlans.Normalise(currentPlan) == "free" ? "Ended" : "Trial";
        }

        return "Monthly";
    }

    public static string ActionLabel(DeskPlan target, string currentPlan, bool paused)
    {
        if (!target.IsPaid)
        {
            if (AuthorPlans.Normalise(currentPlan) == "trial")
            {
                return "On the trial";
            }

            if (AuthorPlans.Normalise(currentPlan) == "free")
            {
                return "Trial ended";
            }

            return "Trial is the start";
        }

        if (IsCurrent(target, currentPlan))
        {
            return paused ? "Resume subscription" : "Subscribed";
        }

        if (!AuthorPlans.IsPaid(currentPlan))
        {
            return "Subscribe";
        }

        // A Base target gets the fixed switch label; any other target name is written into "Switch
        // to …".
        return target.Name == "Base" ? DeskPricing.SwitchToStandardLabel : $"Switch to {target.Name}";
    }

    public static string PathState(DeskPlan target, string currentPlan)
    {
        if (IsCurrent(target, currentPlan))
        {
            return "current";
        }

        // The target's name and the stored plan are ranked on the same scale. A lower rank is
        // "done"; an equal or higher rank that is not current is "upcoming".
        return AuthorPlans.Rank(target.Name) < AuthorPlans.Rank(currentPlan) ? "done" : "upcoming";
    }

    public static string NextStepCopy(string currentPlan, bool paused, bool configured)
    {
        if (!configured)
        {
            return DeskPricing.StripeNotConfigured;
        }

        if (paused)
        {
            return DeskPricing.PausedDeskBlurb;
        }

        // Order matters here: unconfigured beats paused, and paused beats trial-ended. So a paused
        // desk without billing configured gets the not-configured sentence.
        var normalised = AuthorPlans.Normalise(currentPlan);
        if (normalised == "free")
        {
            return DeskPricing.TrialEndedBlurb;
        }

        if (AuthorPlans.IsPaid(normalised))
        {
            return AuthorPlans.IsLegacyTier(normalised)
                ? DeskPricing.LegacyPlanBlurb
                : $"You're subscribed. {DeskPricing.Base.PriceAmount} a month, with {DeskPricing.Base.IncludedCredits:N0} credits for Belretor. Buy a credit pack if you want more help. {DeskPricing.PaidChangeHint}";
        }

        // The value is computed before the trial check and is not used on the trial path. Paid
        // plans have already returned, and RecommendedNext runs the same IsPaid test on the same
        // value, so next is Base here.
        var next = RecommendedNext(normalised);
        if (normalised == "trial")
        {
            return DeskPricing.CurrentPlanBlurb;
        }

        return next is not null
            ? $"There is one price: the subscription is {next.PriceAmount} a month, with {next.IncludedCredits:N0} credits for Belretor. Buy a credit pack if you want more help. {DeskPricing.PaidChangeHint}"
            : DeskPricing.PaidChangeHint;
    }
}

public sealed record DeskPlan(
    PlanKind Kind,
    string Name,
    string PriceAmount,
    string PricePeriod,
    string PriceNote,
    decimal MonthlyGbp,
    int IncludedCredits,
    IReadOnlyList<string> Includes,
    bool Featured)
{
    /// <summary>
    /// Base, Indie and Pro count as paid; Trial and any other kind do not.
    /// </summary>
    public bool IsPaid => Kind is PlanKind.Base or PlanKind.Indie or PlanKind.Pro;

    /// <summary>
    /// Paid cards show the author "Subscription" instead of their own name.
    /// </summary>
    public string AuthorLabel => Kind == PlanKind.Trial ? Name : "Subscription";
}

public sealed record CreditPack(
    string Name,
    string Price,
    int Credits,
    string Intent);
