/*
 * Holds the Desk pricing page as constants and static records: routes, the plan and credit pack
 * definitions, and the sentences that DeskPlanPath and the billing page pick from. Trial and Base
 * are the DeskPlan instances the path helpers compare and return. PlanNamed and ForStoredPlan map
 * strings onto them and fall back to Trial. Prices and credit counts appear both in the records
 * and written out inside several sentences, so a price change must update both.
 */
namespace Belretor.Domain;

/// <summary>
/// The Desk pricing and subscription page, as plain data: the plans, the credit packs,
/// and the fixed sentences the page shows.
///
/// This is the Desk mirror of the Studio's pricing page. Nothing here calls the server,
/// reads billing state, or writes anything.
/// </summary>
public static class DeskPricing
{
    /// <summary>Where signup lands.</summary>
    public const string WelcomePath = "/welcome";

    public const string PricingPath = "/pricing";

    public const string CreditsPath = "/pricing/credits";

    public const string SettingsPath = "/settings";

    /// <summary>
    /// Both account paths are built from SettingsPath at compile time, so changing the settings
    /// route moves them too.
    /// </summary>
    public const string AccountPlanPath = SettingsPath + "/billing";

    /// <summary>
    /// The "#credits" fragment targets a section of the billing page; the path part is the same as
    /// AccountPlanPath.
    /// </summary>
    public const string AccountCreditsPath = SettingsPath + "/billing#credits";

    public const string TrialName = "Trial";

    public const string BaseName = "Base";

    public const string CreditsName = "Credit pack";

    public const string CreditsLead =
        "Want more help from Belretor? 2,000 credits for £3.99, once you're subscribed.";

    public const string PauseName = "Pause";

    public const string PauseLead =
        "You can pause. While it's paused you can still read and download, and your draft stays yours.";

    public const string CreditsRemainingStub =
        "See remaining credits on Settings once you sign in.";

    /// <summary>
    /// The same text is written out separately in DeskBillingSnapshot's not-configured branch, so
    /// editing one does not change the other.
    /// </summary>
    public const string StripeNotConfigured =
        "Billing is not configured. Subscribing will not take payment.";

    public const string StripeOpen = "The subscription and credit packs go through Stripe.";

    public const string PacksForSubscribers =
        "Credit packs are there once you're subscribed, when you want more help from Belretor.";

    public const string StripeTestMode =
        "This desk is in Stripe test mode. Use a Stripe test card — no real charge.";

    /// <summary>
    /// NextStepCopy returns this sentence for a desk whose stored plan normalises to "trial".
    /// </summary>
    public const string CurrentPlanBlurb =
        "You're on the 30-day trial. After that there is one price: the subscription is £2.99 a month, with 500 credits for Belretor. Buy a credit pack if you want more help. If the trial ends before you subscribe, you can still read your books and download your files.";

    public const string WelcomeTrialBlurb =
        "You're on the 30-day trial. After that there is one price: £2.99 a month, with 500 credits for Belretor. Subscribe in Settings when you want it. Buy a credit pack if you want more help from Belretor.";

    public const string PathLead =
        "The trial comes first. Then one price: the subscription at £2.99 a month.";

    public const string PaidChangeHint =
        "Stripe handles the card, receipts, and cancellation.";

    /// <summary>
    /// NextStepCopy returns this for a paid plan that AuthorPlans treats as a legacy tier.
    /// </summary>
    public const string LegacyPlanBlurb =
        "You're on an earlier price. The subscription is £2.99 a month, with 500 credits for Belretor. Buy a credit pack if you want more help.";

    /// <summary>
    /// ActionLabel uses this when the target is Base and the desk is already on a paid plan that is
    /// not current.
    /// </summary>
    public const string SwitchToStandardLabel = "Switch subscription";

    public const string AlreadySubscribedMessage = "You're already subscribed.";

    /// <summary>
    /// NextStepCopy shows this for a stored plan of "free", after the configured and paused checks
    /// have passed.
    /// </summary>
    public const string TrialEndedBlurb =
        "Your free trial has ended. You can still read your books and download your files. Subscribe when you want to write again.";

    public const string PausedDeskBlurb =
        "Your subscription is paused. You can still read your books and download your files. Resume it when you want to write again.";

    public const string PastDueDeskBlurb =
        "Your subscription payment didn't go through. You can still read your books and download your files. Update it when you want to write again.";

    public const string CanceledDeskBlurb =
        "Your subscription has ended. You can still read your books and download your files. Subscribe when you want to write again.";

    /// <summary>
    /// Where Download only asks to subscribe, reconcile, or open Stripe. The page shows
    /// your plan, invoices, card on file, and the subscription actions. Read-only.
    /// </summary>
    public const string DownloadOnlyPath = "/suspended";

    public const string StripeChangeFailed =
        "Stripe could not change the subscription. Try again, or manage billing in Stripe.";

    public const string CreditUsageHint =
        "Chat on a selection is about 5 credits. A whole chapter is about 20. A full book review reads every chapter against your bible, so it uses more.";

    public const string CreditsEmpty =
        "Belretor waits until you add credits. The subscription includes 500 a month. A credit pack is extra help on top of that.";

    /// <summary>Trial and Base include credits; the monthly refresh starts when you subscribe.</summary>
    public const string NoIncludedCredits = "Monthly credits start when you subscribe.";

    public const string UpgradePlanLabel = "Subscribe";

    public const string CancelPlanLabel = "Cancel subscription";

    public const string KeepPlanLabel = "Keep subscription";

    public const string CancelAtPeriodEndAction = "Cancel at period end";

    public const string CancelAtPeriodEndCopy =
        "This ends the subscription when the current billing cycle closes. You keep the full desk until then. After that it becomes download-only — you can still take a backup. You can undo this before the cycle ends.";

    public const string CancelAtPeriodEndDone =
        "Your subscription will end at the close of this billing cycle. You keep the desk until then.";

    public const string KeepPlanDone =
        "Your subscription will renew as usual.";

    /// <summary>
    /// The name match is ordinal and case-sensitive, and it searches Plans in order. An unknown or
    /// differently cased name falls back to Trial; for example, "base" returns Trial.
    /// </summary>
    public static DeskPlan PlanNamed(string name)
        => Plans.FirstOrDefault(plan => string.Equals(plan.Name, name, StringComparison.Ordinal))
           ?? Trial;

    /// <summary>Which plan card is current, given the plan stored against the desk.</summary>
    public static DeskPlan ForStoredPlan(string plan)
    {
        // For example, "indie" maps to the Base card and "trial" to Trial. Anything else gets a
        // fresh copy of Trial renamed for "free", with no credits. The `with` copy keeps Kind as
        // Trial and shares Trial's Includes list.
        return AuthorPlans.Normalise(plan) switch
        {
            "base" or "indie" or "pro" => Base,
            "trial" => Trial,
            _ => Trial with
            {
                Name = AuthorPlans.DisplayName("free"),
                PriceNote = "No included credits after the trial.",
                IncludedCredits = 0,
            },
        };
    }

    /// <summary>
    /// This is a fixed value and never reflects the desk's real subscription.
    /// </summary>
    public static SubscriptionState CurrentStub { get; } = SubscriptionState.Trial;

    /// <summary>
    /// The 30 days and 100 credits here are repeated word for word in the Includes list and in the
    /// blurbs above.
    /// </summary>
    public static DeskPlan Trial { get; } = new(
        Kind: PlanKind.Trial,
        Name: "Trial",
        PriceAmount: "£0",
        PricePeriod: "for 30 days",
        PriceNote: "100 credits to try Belretor.",
        MonthlyGbp: 0m,
        IncludedCredits: 100,
        Includes:
        [
            "30 days on the full desk",
            "100 AI credits",
            "Write + series notes",
            "Download a backup whenever you like",
            "Ebook export marked as a trial copy",
        ],
        Featured: false);

    public static DeskPlan Base { get; } = new(
        Kind: PlanKind.Base,
        Name: "Base",
        PriceAmount: "£2.99",
        PricePeriod: "per month",
        PriceNote: "500 credits for Belretor each month.",
        MonthlyGbp: 2.99m,
        IncludedCredits: 500,
        Includes:
        [
            "The full desk, for writing and the series bible",
            "500 credits for Belretor each month",
            "Clean ebook and print files to upload",
            "Download a backup whenever you like",
        ],
        Featured: true);

    /// <summary>
    /// Static initialisers run in the order they are declared, so Trial and Base must stay above
    /// this list or it would hold nulls. The order here is also the order PlanNamed searches.
    /// </summary>
    public static IReadOnlyList<DeskPlan> Plans { get; } = [Trial, Base];

    /// <summary>The one paid price; older tiers stay on their existing Stripe price id.</summary>
    public static IReadOnlyList<DeskPlan> PaidPlans { get; } = [Base];

    public static IReadOnlyList<string> PauseIncludes { get; } =
    [
        "You can always download a backup",
        "You can still export the book you have already written",
        "Writing, import, and Belretor wait until you resume your subscription",
    ];

    /// <summary>
    /// There is a single pack, and its 2,000 credits for £3.99 match the wording of CreditsLead.
    /// </summary>
    public static IReadOnlyList<CreditPack> CreditPacks { get; } =
    [
        new(
            Name: "2,000 credits",
            Price: "£3.99",
            Credits: 2000,
            Intent: "More help from Belretor when you want it. Credits you don't use stay when the month starts again."),
    ];

    public static IReadOnlyList<string> CreditSpendsOn { get; } =
    [
        "Chapter Talk",
        "Character converse",
        "Full book review",
    ];

}
