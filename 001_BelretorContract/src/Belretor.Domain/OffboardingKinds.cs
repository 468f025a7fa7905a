namespace Belretor.Domain;

/// <summary>
/// What kind of exit a departure row records. "Deleted the account" and "just cancelled the plan" are not the same understanding,
/// so the feedback modal says which one was chosen and old rows stay distinguishable without a join.
/// KEEP IN SYNC: source of truth <c>src/config/offboardingKinds.ts</c> + api schema <c>offboarding_events</c>.
/// </summary>
public static class OffboardingKinds
{
    /// <summary>Stops paid control; free writing may remain so the writer keeps the book (same model as <c>customer.subscription.deleted</c>).</summary>
    public const string SubscriptionCancel = "subscription_cancel";
    /// <summary>Removes the user and every owned row; only after <c>DeleteConfirmationPhrase</c>.</summary>
    public const string AccountClose = "account_close";

    public static bool IsValid(string kind) => kind is SubscriptionCancel or AccountClose;

    /// <summary>Admin label for one recorded row, so a closed account is not scored as a lost subscription.</summary>
    public static string Label(string kind) => kind switch
    {
        SubscriptionCancel => "Cancelled the subscription",
        AccountClose => "Closed the account",
        _ => kind ?? "",
    };
}
