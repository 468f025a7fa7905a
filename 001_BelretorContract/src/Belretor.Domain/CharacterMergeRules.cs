namespace Belretor.Domain;

/// <summary>Copy for the Explorer “fold” surface.</summary>
public static class CharacterMergeCopy
{
    public static string EmptySummary(bool grokConfigured)
    {
        if (!grokConfigured) return "Belretor is not configured. No name matches to fold.";
        return "No duplicate sheets. Each name looks like its own person.";
    }
}

/// <summary>Canonical review states for model-proposed character folds.</summary>
public static class CharacterMergeProposalStatuses
{
    public const string Proposed = "proposed";
    public const string Accepted = "accepted";
    public const string Dismissed = "dismissed";

    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Proposed,
        Accepted,
        Dismissed,
    };

    public static bool IsValid(string? value)
        => !string.IsNullOrWhiteSpace(value) && All.Contains(value);

    /// <summary>Proposals still awaiting a decision.</summary>
    public static bool IsOpen(string? value)
        => value == Proposed;
}

/// <summary>Credit estimate for folding duplicate characters.</summary>
public static class CharacterMergeCredits
{
    /// <summary>Per-sheet budget when Belretor reads every name in the folder.</summary>
    public const int SheetMaxChars = 400;

    /// <summary>Character surface ceiling; beyond this the estimate stops growing.</summary>
    public const int BibleEntryLimit = 80;

    public static int Estimate(int characterCount)
        => CreditMeter.CreditsFromTokens(
            Math.Max(
                Math.Max(Math.Clamp(characterCount, 0, BibleEntryLimit), 1) * SheetMaxChars / 4,
                1),
            2000L);

    public static string Band(int characterCount)
        => BookAiActions.Band(Estimate(characterCount));

    public static string CostCopy(int characterCount)
    {
        var credits = Estimate(characterCount);
        var amount = credits.ToString("N0");
        var unit = credits == 1 ? "credit" : "credits";
        return $"{BookAiCreditBands.Label(Band(characterCount))} · about {amount} {unit}";
    }
}
