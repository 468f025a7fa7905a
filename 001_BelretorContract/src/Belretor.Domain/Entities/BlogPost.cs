/*
 * Describes blog posts and the images attached to them. Each BlogImage points back to its post
 * through PostId, and a post can name one share image through nullable id, size and content-type
 * fields.
 */
namespace Belretor.Domain.Entities;

public sealed class BlogPost
{
    public Guid Id { get; init; }
    public required string Slug { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }
    public required string Body { get; init; }
    public bool Published { get; init; }
    /// <summary>
    /// Kept separately from the Published flag and nullable, so a post can exist with no publish
    /// time.
    /// </summary>
    public DateTimeOffset? PublishedAt { get; init; }
    public Guid? ShareImageId { get; init; }
    public int? ShareImageWidth { get; init; }
    public int? ShareImageHeight { get; init; }
    public string? ShareImageContentType { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}

public sealed class BlogImage
{
    public Guid Id { get; init; }
    public Guid PostId { get; init; }
    public required string StorageKey { get; init; }
    public required string ContentType { get; init; }
    public int ByteLength { get; init; }
    /// <summary>
    /// Dimensions are optional, while ByteLength is always an int.
    /// </summary>
    public int? Width { get; init; }
    public int? Height { get; init; }
    public required string Alt { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}
