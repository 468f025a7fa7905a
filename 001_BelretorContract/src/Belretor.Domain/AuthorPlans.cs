namespace Belretor.Domain;

/// <summary>Author-desk plan as stored on belretor_authors.plan.</summary>
public static class AuthorPlans
{
    public const string Free = "free";
    public const string Trial = "trial";
    /// <summary>Current paid author-desk tier.</summary>
    public const string Base = "base";
    public const string Indie = "indie";
    public const string Pro = "pro";

    /// <summary>Author desk filter: all authors.</summary>
    public const string FilterAll = "all";
    /// <summary>Author desk filter: free tier only.</summary>
    public const string FilterFree = "free";
    /// <summary>Author desk filter: paid subscribers (Base or legacy Indie/Pro).</summary>
    public const string FilterSubscribed = "subscribed";

    public static IReadOnlyList<string> Stored { get; } = [Free, Trial, Base, Indie, Pro];

    /// <summary>Unknown values are treated as free (e.g. legacy baker, enterprise).</summary>
    public static string Normalise(string? plan) =>
        (plan ?? "").Trim().ToLowerInvariant() switch
        {
            Trial => Trial,
            Base => Base,
            Indie => Indie,
            Pro => Pro,
            _ => Free,
        };

    public static bool IsPaid(string? plan) =>
        Normalise(plan) is Base or Indie or Pro;

    public static bool IsLegacyTier(string? plan) =>
        Normalise(plan) is Indie or Pro;

    public static bool IsSubscribed(string? plan) => IsPaid(plan);

    /// <summary>Higher is more access; tie-breakers for admin filters.</summary>
    public static int Rank(string? plan)
    {
        return Normalise(plan) switch
        {
            Free => 0,
            Trial => 1,
            Base or Indie or Pro => 2,
            _ => 0,
        };
    }

    public static string Filter(string? value)
    {
        var v = (value ?? "").Trim().ToLowerInvariant();
        return v is FilterFree or FilterSubscribed ? v : FilterAll;
    }

    public static string DisplayName(string? plan) =>
        Normalise(plan) switch
        {
            Trial => "Trial",
            Base or Indie or Pro => "Base",
            _ => "Free",
        };

    /// <summary>Author-desk labels for MRR and tier summaries.</summary>
    public static string AuthorFacingName(string? plan) =>
        Normalise(plan) switch
        {
            Trial => "Trial",
            Base or Indie or Pro => "Subscribed",
            _ => "Free",
        };

    /// <summary>Monthly recurring revenue listed for an author's Stripe subscription state.</summary>
    public static decimal ListPriceMrrGbp(string? plan, bool paused = false)
    {
        if (paused)
            return 0m;
        return IsPaid(plan) ? DeskPricing.Base.MonthlyGbp : 0m;
    }

    public static decimal ListPriceMrrGbp(IEnumerable<(string Plan, int Count)> mix) =>
        mix.Sum(row => ListPriceMrrGbp(row.Plan) * row.Count);
}
