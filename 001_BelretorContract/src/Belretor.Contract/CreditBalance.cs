/*
 * Holds a period's desk credit meter and each usage kind's spend. CreditKindSpend.From turns one
 * kind's raw usage into a row with a readable label and a credit price worked out by
 * CreditMeter.CreditsFromTokens.
 */
namespace Belretor.Domain;

/// <summary>The desk credit meter for a ledger period, folded by <see cref="CreditMeter.FromUsage"/>.</summary>
public sealed record CreditBalance(
    string Plan,
    int Included,
    int Used,
    int Remaining,
    int UsedPercent,
    long PromptTokens,
    long CompletionTokens,
    int Calls,
    IReadOnlyList<CreditKindSpend> ByKind,
    int PackUsed,
    int ExtraCreditsBought);

/// <summary>One kind's spend, priced in credits.</summary>
public sealed record CreditKindSpend(string Kind, string Label, int Calls, long PromptTokens, long CompletionTokens, int Credits)
{
    public static CreditKindSpend From(CreditKindUsage usage)
    {
        // The label comes from the kind: underscores become spaces and the first letter is
        // upper-cased, so "chapter_draft" gives "Chapter draft". An empty kind, or one made only
        // of underscores, is labelled "Other".
        var words = usage.Kind.Replace('_', ' ').Trim();
        return new CreditKindSpend(
            usage.Kind,
            words.Length == 0 ? "Other" : char.ToUpperInvariant(words[0]) + words[1..],
            usage.Calls,
            usage.PromptTokens,
            usage.CompletionTokens,
            CreditMeter.CreditsFromTokens(usage.PromptTokens, usage.CompletionTokens));
    }
}
