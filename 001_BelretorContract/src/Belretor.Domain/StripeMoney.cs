using System.Globalization;

namespace Belretor.Domain;

/// <summary>
/// Whole currency units from Stripe balance minor (pence, cents), with sterling as the display.
/// KEEP IN SYNC: source of truth <c>src/lib/stripeMoney.ts</c>.
/// </summary>
public static class StripeMoney
{
    /// <summary>GBP with a pound sign, any other currency followed by its ISO code in uppercase. Minor input can be negative (overdraft).</summary>
    public static string Format(long amountMinor, string currency)
    {
        // A null, empty or blank currency is formatted as sterling.
        string c = (currency ?? "gbp").Trim().ToLowerInvariant();
        decimal major = amountMinor / 100m;
        // For example, -123456 in gbp gives "£-1,234.56".
        string n = major.ToString("N2", CultureInfo.InvariantCulture);
        return c is "gbp" or "" ? "£" + n : n + " " + c.ToUpperInvariant();
    }
}
