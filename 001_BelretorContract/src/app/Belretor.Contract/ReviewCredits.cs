namespace Belretor.Domain;

/// Review estimate + bands for the credit meter.
///
/// Input is sized at 5× the manuscript words, in chunks of at most 8,000.
public static class ReviewCredits
{
    public const int TotalManuscriptBudget = 8_000;
    public const string Band = "high";

    /// Credits for one review of wordCount manuscript words.
    public static int Estimate(int wordCount)
    {
        var estimatedInput = Math.Max(wordCount, 0) * 5;
        var chunkCount = Math.Max(1, (int)Math.Ceiling(estimatedInput / (double)TotalManuscriptBudget));
        return CreditMeter.CreditsFromTokens(Math.Max(estimatedInput / 4, 1), 2000 * chunkCount);
    }

    /// Short “Band · about N credits” copy for the promise strip.
    public static string CostCopy(int wordCount)
    {
        var credits = Estimate(wordCount);
        var n = credits.ToString("N0");
        var unit = credits == 1 ? "credit" : "credits";
        return $"{BookAiCreditBands.Label(Band)} · about {n} {unit}";
    }
}
