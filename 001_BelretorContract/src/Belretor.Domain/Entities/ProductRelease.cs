/*
 * ProductRelease describes a release note with a version label, title, body and publish state.
 */
namespace Belretor.Domain.Entities;

public sealed class ProductRelease
{
    public Guid Id { get; init; }
    public required string VersionLabel { get; init; }
    public required string Title { get; init; }
    public required string Body { get; init; }
    public bool Published { get; init; }
    /// <summary>
    /// PublishedAt is nullable and separate from the Published flag.
    /// </summary>
    public DateTimeOffset? PublishedAt { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}
