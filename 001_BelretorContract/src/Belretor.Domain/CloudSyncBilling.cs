namespace Belretor.Domain;

/// <summary>£2.99/mo Belretor cloud backup.</summary>
public static class CloudSyncBilling
{
    public const string Kind = "cloud_sync";
    public const string LookupKey = "belretor_cloud_monthly";
    public const string MetadataMigratedFrom = "belretor_migrated_from";

    public const decimal MonthlyGbp = 2.99m;

    /// <summary>Account hub — not a public pricing front door.</summary>
    public const string AccountPath = "/cloud/billing";

    /// <summary>Checkout success lands on the account page with the session for confirmation.</summary>
    public static string Success(string origin) =>
        origin + "/cloud/billing?session_id={CHECKOUT_SESSION_ID}";

    public static string Return(string origin) => origin + AccountPath;

    /// <summary>Plain-English primitive for cloud UI until Stripe is wired end-to-end.</summary>
    public const string NotAvailable =
        "Cloud backup and device sync are not available yet. Your local library stays free.";
}
