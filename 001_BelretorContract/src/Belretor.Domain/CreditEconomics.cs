namespace Belretor.Domain;

/// <summary>
/// The ~40% rule in one place: what a included credit is allowed to cost. Numbers only — call sites never hard-code 400 or 1.27.
/// KEEP IN SYNC: src/config/variables.ts.
/// </summary>
public static class CreditEconomics
{
    /// <summary>Tokens that one included credit buys.</summary>
    public const int TokensPerCredit = 400;

    /// <summary>Indicative blended API USD per 1M tokens (80% input × $2.00 + 20% output × $6.00).</summary>
    public static decimal BlendedUsdPerMillion => InputUsdPerMillion * InputShare + OutputUsdPerMillion * (1m - InputShare);

    /// <summary>USD cost of one included credit (400 tokens).</summary>
    public static decimal UsdPerCredit => TokensPerCredit / 1_000_000m * BlendedUsdPerMillion;

    /// <summary>USD cost of a credit allowance.</summary>
    public static decimal IncludedCostUsd(int credits) => credits * UsdPerCredit;

    /// <summary>Fraction of a plan's monthly GBP revenue that included tokens cost in USD. Zero or negative revenue is zero share.</summary>
    public static decimal IncludedCostShare(decimal monthlyGbp, int credits)
        => monthlyGbp <= 0 ? 0 : IncludedCostUsd(credits) / (monthlyGbp * GbpToUsd);

    /// <summary>True while included credits stay under the whole-product 40% cost ceiling.</summary>
    public static bool IncludedCreditsFitBudget(decimal monthlyGbp, int credits)
        => IncludedCostShare(monthlyGbp, credits) < MaxIncludedCostShare;

    /// <summary>Indicative USD price per million input tokens.</summary>
    public const decimal InputUsdPerMillion = 2.00m;
    /// <summary>Indicative USD price per million output tokens.</summary>
    public const decimal OutputUsdPerMillion = 6.00m;
    /// <summary>Assumed share of tokens that are input (continuity bible + recent prose). Deliberately a documented guess, 80%.</summary>
    public const decimal InputShare = 0.80m;
    /// <summary>GBP → USD at the prices' stated rate.</summary>
    public const decimal GbpToUsd = 1.27m;
    /// <summary>The ~40% rule: included-credit cost ≤ this share of the plan's monthly revenue (whole product).</summary>
    public const decimal MaxIncludedCostShare = 0.40m;
}
