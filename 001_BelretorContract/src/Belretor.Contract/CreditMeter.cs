namespace Belretor.Domain;

/// <summary>
/// The desk credit meter — a pure allowance summary for trial/Studio.
///
/// The desk has one user-visible plan today (<see cref="DeskPricing.Trial"/>).
/// The meter is a <see cref="CreditBalance"/> folded from
/// <see cref="CreditKindUsage"/> rows. Monthly overflow is a read-model
/// <see cref="CreditBalance.PackUsed"/> figure over the included credits only;
/// <see cref="CreditBalance.ExtraCreditsBought"/> is the uplift granted by the top-up
/// billing path and included in <see cref="CreditBalance.Available"/> capacity.
///
/// Every threshold here must agree with <see cref="DeskPricing"/>; a divergence is a
/// contract bug, not a rendering bug.
/// </summary>
public static class CreditMeter
{
    /// <summary>The hard floor so small trial tests still warn visibly.</summary>
    public const int LowFloor = 20;

    /// <summary>Usage at or above this percent uses the warning tint.</summary>
    public const int WarnPercent = 70;

    /// <summary>Usage at or above this percent uses the high tint.</summary>
    public const int HighPercent = 90;

    /// <summary>CSS hook: usage below <see cref="WarnPercent"/>.</summary>
    public const string MeterOk = "ok";

    /// <summary>CSS hook: usage at or above <see cref="WarnPercent"/>, below <see cref="HighPercent"/>.</summary>
    public const string MeterWarn = "warn";

    /// <summary>CSS hook: usage at or above <see cref="HighPercent"/>.</summary>
    public const string MeterHigh = "high";

    /// <summary>The plan in force while Belretor is free-to-run.</summary>
    public static DeskPlan CurrentPlan => DeskPricing.Trial;

    /// <summary>The <c>Meter*</c> tone for a usage percent.</summary>
    public static string MeterTone(int usedPercent) => usedPercent switch
    {
        >= HighPercent => MeterHigh,
        >= WarnPercent => MeterWarn,
        _ => MeterOk,
    };

    /// <summary>
    /// The progress-bar fill 0..100 from the used count against the remaining. Zero
    /// keeps the bar empty rather than dividing into noise.
    /// </summary>
    public static int UsagePercent(int used, int remaining)
    {
        // Negative inputs count as zero. For 3 used and 7 remaining the fill is 30.
        var u = Math.Max(0, used);
        var r = Math.Max(0, remaining);
        var total = u + r;
        if (total == 0)
        {
            return 0;
        }
        return (int)Math.Clamp(Math.Round(u * 100.0 / total), 0, 100);
    }

    /// <summary>The low-credit warning threshold for <paramref name="included"/>.</summary>
    public static int LowThreshold(int included)
    {
        // A plan with no included credits has no low threshold, and IsLow is then always false.
        if (included <= 0)
        {
            return 0;
        }
        // A tenth of the included credits, but never below LowFloor. For 100 included the
        // threshold is 20; for 500 it is 50.
        return Math.Max(LowFloor, included / 10);
    }

    /// <summary>True when the remaining credits have fallen to the low-credit floor.</summary>
    public static bool IsLow(int remaining, int included)
        => included > 0 && remaining <= LowThreshold(included);

    /// <summary>True while any credit remains — the dashboard shows the number to spend.</summary>
    public static bool HasCredits(int remaining) => remaining > 0;

    /// <summary>The chrome meter label. Singular/plural reads correctly.</summary>
    public static string ChromeLabel(int remaining)
        => remaining <= 0
            ? "Credits used up"
            : remaining == 1 ? "1 credit left" : $"{remaining:N0} credits left";

    /// <summary>
    /// Credits for a spend of tokens, by the pricing rule's 400-token unit, rounded up
    /// so any non-zero use is at least one credit. <paramref name="promptTokens"/> and
    /// <paramref name="completionTokens"/> are a model's input and output counts;
    /// negative values map to zero.
    /// </summary>
    public static int CreditsFromTokens(long promptTokens, long completionTokens)
    {
        var tokens = Safe(promptTokens) + Safe(completionTokens);
        if (tokens == 0)
        {
            return 0;
        }
        // Ceiling division: any partial unit costs a whole credit, so TokensPerCredit + 1 tokens
        // cost 2 credits.
        var units = (tokens + CreditEconomics.TokensPerCredit - 1L) / CreditEconomics.TokensPerCredit;
        return (int)units;
    }

    /// <summary>
    /// The meter-overflow delta for one metered row.
    /// Rows persist ledger tokens, not a per-row "overflow"; callers diff
    /// <see cref="CreditBalance.PackUsed"/> (or compute credits from tokens and diff the
    /// included cap directly) across the persisted write so the monthly pot stays exact.
    /// </summary>
    public static int PackOverflow(int periodUsed, int included)
        => Math.Max(0, periodUsed - Math.Max(0, included));

    /// <summary>The overflow added by writing <paramref name="tokensAfter"/> onto a row that had only the tokens before it.</summary>
    public static int PackOverflowBetween(long tokensBefore, long tokensAfter, int included)
    {
        var before = PackOverflow(CreditsFromTokens(tokensAfter, 0), included);
        var after = PackOverflow(CreditsFromTokens(tokensBefore, 0), included);
        return Math.Max(0, before - after);
    }

    /// <summary>
    /// Monthly pot credits consumed by the just-written call, where
    /// <paramref name="thisCallCredits"/> is the credit weight for that
    /// call. Callers accumulate these for exact per-row monthly attribution.
    /// </summary>
    public static int PackOverflowDelta(int periodUsedAfter, int thisCallCredits, int included)
    {
        var overflowAfter = PackOverflow(periodUsedAfter, included);
        // The overflow before the call is taken at the usage minus this call's credits. With 105
        // used after a 10-credit call and 100 included, that is 5 minus 0, so the call adds 5.
        var overflowBefore = PackOverflow(periodUsedAfter - Math.Max(0, thisCallCredits), included);
        return Math.Max(0, overflowAfter - overflowBefore);
    }

    /// <summary>
    /// Proportionally allocates monthly-pot consumption by kind. Per-kind flooring
    /// can sum to a few credits under the budget; the remainder is distributed to the
    /// largest fractional parts so the per-kind allocations sum to the budget exactly.
    /// </summary>
    /// <param name="kindCredits">Lifetime credits per kind for the month.</param>
    /// <param name="potUsed">True consumed credits against <c>included</c> this month.</param>
    /// <returns>Non-negative pot credits per kind, aligned with input order.</returns>
    public static IReadOnlyList<int> AllocateKindsToPot(
        IReadOnlyList<int> kindCredits,
        int potUsed)
    {
        ArgumentNullException.ThrowIfNull(kindCredits);
        var allocated = new int[kindCredits.Count];
        var sumKinds = kindCredits.Sum(c => Math.Max(0, c));
        // With no pot or no positive kind credits, every kind gets zero, still one entry per
        // input.
        if (potUsed <= 0 || sumKinds <= 0)
        {
            return allocated;
        }

        // The pot is capped at the summed kind credits, so the allocations never exceed what the
        // kinds spent in total.
        var budget = Math.Min(potUsed, sumKinds);
        var remainders = new (int Index, double Remainder)[kindCredits.Count];
        var sumFloor = 0;
        for (var i = 0; i < kindCredits.Count; i++)
        {
            // Each share is the kind's credits scaled by budget/sumKinds, so no kind gets more
            // than it spent. For kinds [3, 1] and a pot of 2, the raw shares are 1.5 and 0.5,
            // which floor to 1 and 0.
            var raw = (double)(Math.Max(0, kindCredits[i]) * budget) / sumKinds;
            var floor = (int)Math.Floor(raw);
            allocated[i] = floor;
            sumFloor += floor;
            remainders[i] = (i, raw - floor);
        }

        // Largest remainders first; tie-break by index for deterministic replay.
        var extra = Math.Max(0, budget - sumFloor);
        // Only kinds with a fractional part take a leftover credit. In the [3, 1] example the tie
        // at 0.5 goes to index 0, giving [2, 0], which sums to the budget of 2.
        foreach (var entry in remainders
                     .Where(entry => entry.Remainder > 0)
                     .OrderByDescending(entry => entry.Remainder)
                     .ThenBy(entry => entry.Index)
                     .Take(extra))
        {
            allocated[entry.Index]++;
        }

        return allocated;
    }

    /// <summary>
    /// Composes the meter from per-kind usage rows, ordered by credits spent.
    /// The top-up uplift adds to the remaining capacity.
    /// </summary>
    /// <param name="rows">The per-kind usage rows.</param>
    /// <param name="plan">The plan that prices the credits; the current trial plan by default.</param>
    /// <param name="extraCredits">Credits bought on top of the plan; negative values map to zero.</param>
    public static CreditBalance FromUsage(
        IEnumerable<CreditKindUsage> rows,
        DeskPlan? plan = null,
        int extraCredits = 0)
    {
        ArgumentNullException.ThrowIfNull(rows);
        plan ??= CurrentPlan;
        extraCredits = Math.Max(0, extraCredits);

        // Rows with no calls and no tokens are dropped. Ties on credits fall back to an ordinal
        // label order so the list order is stable.
        var kinds = rows
            .Select(CreditKindSpend.From)
            .Where(spend => spend.Calls > 0
                || spend.PromptTokens > 0
                || spend.CompletionTokens > 0)
            .OrderByDescending(spend => spend.Credits)
            .ThenBy(spend => spend.Label, StringComparer.Ordinal)
            .ToList();

        var promptTokens = kinds.Sum(spend => spend.PromptTokens);
        var completionTokens = kinds.Sum(spend => spend.CompletionTokens);
        var calls = kinds.Sum(spend => spend.Calls);
        // Credits are rounded up once over the combined totals. This can come out lower than the
        // sum of each kind's own rounded-up credits.
        var used = CreditsFromTokens(promptTokens, completionTokens);
        var included = plan.IncludedCredits;
        // The included pack never goes negative; usage past it only draws down the extra credits.
        var pack = Math.Max(0, included - used);
        var remaining = pack + extraCredits;
        // The percent is taken against the included credits only, so bought credits do not lower
        // it. It is pinned at 100 once usage reaches or passes the included amount.
        var usedPercent = included <= 0
            ? 0
            : (int)Math.Clamp(Math.Round(used * 100.0 / included), 0, 100);
        return new CreditBalance(
            plan.Name,
            included,
            used,
            remaining,
            usedPercent,
            promptTokens,
            completionTokens,
            calls,
            kinds,
            PackUsed: pack,
            ExtraCreditsBought: extraCredits);
    }

    private static long Safe(long value) => value < 0 ? 0 : value;
}
