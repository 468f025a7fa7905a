namespace Belretor.Domain;

/// <summary>
/// Pure slice of the token ledger: how many credits a stream of a given
/// kind should hold before it starts, and what is actually spendable once live
/// holds are subtracted.
///
/// Kept separate from <see cref="CreditBalance"/> so the stream endpoint can
/// reserve and settle without knowing how balances are stored, and so the
/// reservation maths is unit-testable in isolation.
/// </summary>
public static class CreditReservation
{
    /// <summary>Hold for a streamed generation.</summary>
    public const int ForStream = 1;

    /// <summary>
    /// How long a hold survives before a sweeper may reclaim it, so a crashed
    /// server stops holding an author's credits within a quarter of an hour.
    /// </summary>
    public static readonly TimeSpan HoldTtl = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Hold for one non-streaming completion: what
    /// <see cref="CreditMeter.CreditsFromTokens"/> prices for 2,000 and 2,000
    /// tokens, and never less than one credit.
    /// </summary>
    public static int ForComplete { get; } = Math.Max(1, CreditMeter.CreditsFromTokens(2000, 2000));

    /// <summary>
    /// Hold for a single Imagine generation. Settlement reads the real usage
    /// either way.
    /// </summary>
    public const int ForImagine = 1;

    /// <summary>"import_extract" is the best-keyword LLM fallback in
    /// ImportExtraction; "timeline_suggest" is TimelineSuggestService. Both are
    /// single non-streaming calls.</summary>
    public static int Estimate(string kind) => kind switch
    {
        "review" or "pulse" or "import_extract" or "timeline_suggest"
            or "character_merge" or "character_sweep" => ForComplete,
        "imagine" => ForImagine,
        _ => ForImagine
    };

    /// <summary>Credits remaining once every live hold is counted against the
    /// ledger. Never negative: over-held means nothing.</summary>
    public static int Available(int remaining, int held) => Math.Max(0, remaining - Math.Max(0, held));

    /// <summary>True when an author may start a stream needing
    /// <paramref name="estimate"/> credits against a ledger of
    /// <paramref name="remaining"/> with <paramref name="held"/> already out.</summary>
    public static bool CanReserve(int remaining, int held, int estimate)
        => Available(remaining, held) >= Math.Max(1, estimate);
}
