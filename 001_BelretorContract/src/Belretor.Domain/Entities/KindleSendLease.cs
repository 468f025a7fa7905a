namespace Belretor.Domain.Entities;

/// <summary>
/// A lease on one outbound Kindle send of a book.
/// </summary>
public sealed class KindleSendLease
{
    public Guid Id { get; init; }
    public Guid AuthorId { get; init; }
    public Guid BookId { get; init; }
    /// <summary>The Send to Kindle address.</summary>
    public required string Recipient { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}
