/*
 * Immutable record for one warning scoped to a user and series, optionally a book, which can
 * reference two assertions and carry evidence strings.
 */
namespace Belretor.Domain.Entities;

public sealed record CanonWarning
{
    public required Guid Id { get; init; }
    public required Guid UserId { get; init; }
    public required Guid SeriesId { get; init; }
    public Guid? BookId { get; init; }
    public string Kind { get; init; } = "";
    public string Status { get; init; } = "";
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public Guid? LeftAssertionId { get; init; }
    public Guid? RightAssertionId { get; init; }
    public bool IntentionalReveal { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? DismissedAt { get; init; }
    /// <summary>
    /// Defaults to an empty collection, so it is non-null unless a caller sets null.
    /// </summary>
    public IReadOnlyList<string> Evidence { get; init; } = [];
}
