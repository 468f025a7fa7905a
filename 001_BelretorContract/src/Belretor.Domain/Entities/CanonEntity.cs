/*
 * One named canon item in a series, optionally tied to a bible entry. As a record it compares
 * member-wise, with Aliases compared by list reference.
 */
namespace Belretor.Domain.Entities;

public sealed record CanonEntity
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public Guid SeriesId { get; init; }
    public Guid? BibleEntryId { get; init; }
    public string EntityType { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    public IReadOnlyList<string> Aliases { get; init; } = Array.Empty<string>();
}
