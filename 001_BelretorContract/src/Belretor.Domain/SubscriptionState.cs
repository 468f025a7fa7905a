/*
 * Maps a stored author plan and pause flag to one of seven shared SubscriptionState instances,
 * which AuthorOwnership and PackWatermarking read through IsPaid.
 */
namespace Belretor.Domain;

/// <summary>What Stripe says about a Belretor author desk.</summary>
public sealed record SubscriptionState(PlanKind Plan, bool Paused)
{
    public static SubscriptionState Trial { get; } = new(PlanKind.Trial, Paused: false);
    public static SubscriptionState ActiveBase { get; } = new(PlanKind.Base, Paused: false);
    public static SubscriptionState PausedBase { get; } = new(PlanKind.Base, Paused: true);
    public static SubscriptionState ActiveIndie { get; } = new(PlanKind.Indie, Paused: false);
    public static SubscriptionState PausedIndie { get; } = new(PlanKind.Indie, Paused: true);
    public static SubscriptionState ActivePro { get; } = new(PlanKind.Pro, Paused: false);
    public static SubscriptionState PausedPro { get; } = new(PlanKind.Pro, Paused: true);

    /// <summary>
    /// Pausing does not change this: a paused Base, Indie or Pro state still counts as paid.
    /// </summary>
    public bool IsPaid => Plan is PlanKind.Base or PlanKind.Indie or PlanKind.Pro;

    /// <summary>
    /// Normalise turns unknown plans and "free" into "free", which falls to the Trial state, and
    /// the pause flag is dropped there; for example ("Free", true) gives Trial with Paused false.
    /// </summary>
    public static SubscriptionState FromAuthorPlan(string plan, bool paused) =>
        (AuthorPlans.Normalise(plan), paused) switch
        {
            ("base", false) => ActiveBase,
            ("base", true) => PausedBase,
            ("indie", false) => ActiveIndie,
            ("indie", true) => PausedIndie,
            ("pro", false) => ActivePro,
            ("pro", true) => PausedPro,
            _ => Trial,
        };
}
