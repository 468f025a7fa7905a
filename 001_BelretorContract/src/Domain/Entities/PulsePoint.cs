/*
 * Holds one scored point for a chapter of a book: an integer value on a named track, with its
 * quote, note, word offset and sort position.
 */
using System;

namespace Belretor.Domain.Entities;
public sealed class PulsePoint
{
    public Guid Id { get; init; }
    public Guid BookId { get; init; }
    /// <summary>
    /// Nullable, so a point can exist without a run; Source defaults to "author".
    /// </summary>
    public Guid? RunId { get; init; }
    public Guid ChapterId { get; init; }
    public string Track { get; init; } = "tension";
    public int Value { get; init; }
    public string Source { get; init; } = "author";
    public int OffsetWords { get; init; }
    public string Quote { get; init; } = null!;
    public string Note { get; init; } = null!;
    public int SortOrder { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}
