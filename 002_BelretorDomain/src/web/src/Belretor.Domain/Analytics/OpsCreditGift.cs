using System.Globalization;
using System.Text.RegularExpressions;

namespace Belretor.Domain;

/// <summary>Credit-pack gifting rules (plans §9.11: gift credit packs): every gifted pack is the same
/// <see cref="BillingChangeKind.Credits"/> append as a purchase, issued as a system billing event
/// that carries an optional operator reason. Pure: the pack size comes from the one catalog value
/// (<see cref="BillingCatalog.CreditPack"/>).</summary>
public static class OpsCreditGift
{
    /// <summary>The <c>BillingChange.EventType</c> the admin append writes.</summary>
    public const string EventType = "ops.credit_gift";

    /// <summary>The smallest gift the dialog allows (one pack).</summary>
    public const int MinPacks = 1;

    /// <summary>The largest gift one request may make.</summary>
    public const int MaxPacks = 20;

    /// <summary>The longest accepted operator reason, after cleaning.</summary>
    public const int MaxReasonLength = 400;

    /// <summary>Credits per gifted pack — the one catalog size
    /// (<see cref="BillingCatalog.CreditPack"/>), so the gift arithmetic can never diverge from the
    /// pack a purchase grants.</summary>
    public static int CreditsPerPack => BillingCatalog.CreditPack.Credits;

    /// <summary>Validates a requested gift: <c>packs</c> must be in
    /// <see cref="MinPacks"/>–<see cref="MaxPacks"/> (outside → an error, no gift), the granted credits
    /// (<c>packs × CreditsPerPack</c>) follow, and the reason is trimmed, whitespace-collapsed, and
    /// optional (blank → null); a reason longer than <see cref="MaxReasonLength"/> is an error.</summary>
    public static (int Packs, int Credits, string? Reason, string? Error) Parse(int packs, string? reason)
    {
        if (packs < MinPacks || packs > MaxPacks)
        {
            return (0, 0, null, $"Gift between {MinPacks} and {MaxPacks} credit packs.");
        }

        var cleaned = CleanReason(reason);
        if (cleaned is { Length: > MaxReasonLength })
        {
            return (0, 0, null, $"Keep the reason under {MaxReasonLength} characters.");
        }

        return (packs, checked(packs * CreditsPerPack), cleaned, null);
    }

    /// <summary>The gift as a <see cref="BillingChange"/> — a credit-balance grant with a unique
    /// per-request <c>StripeEventId</c> (repeating the same gift later is a new event, not a replay)
    /// and the operator reason carried in <see cref="BillingChange.Summary"/>. Throws
    /// <see cref="ArgumentOutOfRangeException"/> for an invalid gift.</summary>
    public static BillingChange ToChange(Guid authorId, int packs, string? reason)
    {
        var (_, credits, cleaned, error) = Parse(packs, reason);
        if (error is not null)
        {
            throw new ArgumentOutOfRangeException(nameof(packs), error);
        }

        return new BillingChange(
            BillingChangeKind.Credits,
            $"{EventType}:{authorId:D}:{Guid.NewGuid():N}",
            EventType,
            authorId,
            null,
            null,
            null,
            false,
            credits,
            Summary(packs, credits, cleaned));
    }

    /// <summary>The operator-action history summary for one gift, one short line:
    /// <c>Gift 2 packs (+N credits): Welcome back gift</c> (or without the reason suffix).
    /// <see cref="TryRead"/> is its inverse.</summary>
    public static string Summary(int packs, int credits, string? reason)
    {
        var noun = packs == 1 ? "pack" : "packs";
        var text = $"Gift {packs} {noun} (+{credits.ToString("N0", CultureInfo.InvariantCulture)} credits)";
        return string.IsNullOrEmpty(reason) ? text : $"{text}: {reason}";
    }

    /// <summary>Parses <see cref="Summary"/>'s shape back to its parts — <c>(packs, credits, reason?)</c>
    /// with a blank reason as null. False for any other summary shape.</summary>
    public static bool TryRead(string? summary, out int packs, out int credits, out string? reason)
    {
        packs = 0;
        credits = 0;
        reason = null;
        if (string.IsNullOrWhiteSpace(summary))
        {
            return false;
        }

        var match = Regex.Match(summary.Trim(),
            @"^Gift (?<packs>\d+) packs? \(\+(?<credits>[0-9,]+) credits\)(?:: (?<reason>.*))?$",
            RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
        if (!match.Success)
        {
            return false;
        }

        if (!int.TryParse(match.Groups["packs"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out packs)
            || packs < MinPacks)
        {
            return false;
        }

        if (!int.TryParse(match.Groups["credits"].Value.Replace(",", string.Empty, StringComparison.Ordinal),
                NumberStyles.None, CultureInfo.InvariantCulture, out credits)
            || credits <= 0)
        {
            return false;
        }

        reason = match.Groups["reason"].Success && !string.IsNullOrWhiteSpace(match.Groups["reason"].Value)
            ? match.Groups["reason"].Value
            : null;
        return true;
    }

    /// <summary>The reason text one request carries — trimmed, inner whitespace runs collapsed to one
    /// space, blank → null.</summary>
    private static string? CleanReason(string? reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            return null;
        }

        var cleaned = string.Join(' ', reason.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
        return cleaned.Length == 0 ? null : cleaned;
    }
}
