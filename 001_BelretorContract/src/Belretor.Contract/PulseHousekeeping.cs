namespace Belretor.Domain;

/// <summary>Which stored Pulse runs the housekeeping sweep removes.</summary>
public static class PulseHousekeeping
{
    /// <summary>Ids of older and failed runs to remove.</summary>
    public static IReadOnlyList<Guid> OlderAndFailedIds(
        IEnumerable<(Guid Id, string? Status, DateTimeOffset CreatedAt)> runs) =>
        ReviewHousekeeping.OlderAndFailedIds(runs);
}
