namespace Belretor.Domain;

/// <summary>
/// What the Stripe page can say, from numbers Stripe already holds. No auth and
/// no data access.
/// </summary>
public static class OpsStripeSnapshot
{
    /// <summary>Note when nothing is configured. Credits still add on paid tokens.</summary>
    public const string OffNote = "Billing is not configured. The desk row is the source of truth. Gifted packs still add extra credits.";

    /// <summary>Note when there is no Stripe customer for this author yet.</summary>
    public const string NoCustomerNote = "This author has not started Stripe checkout. There is no live invoice or payment history.";

    /// <summary>Note when billing runs on Stripe.</summary>
    public const string LiveNote = "Live from Stripe. That is cash Stripe recorded — not list-price MRR.";

    /// <summary>
    /// Note when Stripe has no customer with the stored id.
    /// </summary>
    public const string MissingCustomerNote = "Stripe has no customer with the id stored on this desk.";

    /// <summary>Dashboard link for one customer, or null when there is no id to follow.</summary>
    public static string? CustomerDashboardUrl(string? mode, string? customerId)
    {
        if (string.IsNullOrWhiteSpace(customerId)) return null;
        return string.Equals(mode, "live", StringComparison.Ordinal)
            ? $"https://dashboard.stripe.com/customers/{customerId}"
            : $"https://dashboard.stripe.com/test/customers/{customerId}";
    }

    /// <summary>
    /// How many extra credit packs a set of lines represents. A line is a pack
    /// when its lookup key (<c>belretor_credits_1000</c>) or its kind
    /// (<c>credits</c>) says so. A pack line counts its quantity, or one when the
    /// quantity is not positive, capped at the int range.
    /// </summary>
    public static int CountPacks(IEnumerable<(string? LookupKey, long Quantity, string? Kind)> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var packs = 0;
        foreach (var line in lines)
        {
            if (!IsCreditPack(line.LookupKey, line.Kind)) continue;
            var quantity = line.Quantity <= 0 ? 1 : (int)Math.Min(line.Quantity, int.MaxValue);
            packs += quantity;
        }
        return packs;
    }

    /// <summary>True for the priced 1,000 pack line.</summary>
    public static bool IsCreditPack(string? lookupKey, string? kind)
        => string.Equals(lookupKey, "belretor_credits_1000", StringComparison.Ordinal)
           || string.Equals(kind, "credits", StringComparison.Ordinal);

    /// <summary>
    /// A subscription state, turned into something worth showing. A paused
    /// subscription reads as paused whatever its status.
    /// </summary>
    public static string StatusLabel(string? status, bool paused)
    {
        if (paused) return "paused";
        var trimmed = (status ?? "").Trim().Replace('_', ' ');
        return trimmed.Length == 0 ? "unknown" : trimmed;
    }

    /// <summary>
    /// A stored time as a UTC offset, or null when there is none. A time of
    /// unspecified kind is read as UTC.
    /// </summary>
    public static DateTimeOffset? FromUnixSeconds(DateTime? value)
    {
        if (value is null || value == default) return null;
        var time = value.Value.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(value.Value, DateTimeKind.Utc)
            : value.Value;
        return new DateTimeOffset(time.ToUniversalTime());
    }
}
