/*
 * PlotThread is a titled, sortable thread within a series that may name a book.
 */
namespace Belretor.Domain.Entities;

public sealed class PlotThread
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public Guid SeriesId { get; init; }
    public required string Title { get; init; }
    /// <summary>
    /// BookId is nullable, so a thread can exist without a book.
    /// </summary>
    public Guid? BookId { get; init; }
    public string? BookTitle { get; init; }
    public int SortOrder { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}
