namespace Belretor.Domain;

/// Which stored reviews to bulk-delete when "keep latest" is on: every deletable
/// review except the newest complete one.
public static class ReviewHousekeeping
{
    public static IReadOnlyList<Guid> OlderAndFailedIds(
        IEnumerable<(Guid Id, string Status, DateTimeOffset CreatedAt)> reviews)
    {
        var ordered = reviews.ToList();
        var keep = ordered.Where(review => review.Status == ReviewStatuses.Complete)
            .OrderByDescending(review => review.CreatedAt)
            .Select(review => (Guid?)review.Id)
            .FirstOrDefault();

        return ordered
            .Where(review => ReviewStatuses.CanDelete(review.Status))
            .Where(review => !keep.HasValue || review.Id != keep.Value)
            .Select(review => review.Id)
            .ToList();
    }
}
