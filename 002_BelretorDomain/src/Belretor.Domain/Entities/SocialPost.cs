/*
 * Record of one outbound post for a series, with a body, an optional link, a target string and a
 * status string. Every property is init-only, so changing the status needs a new instance.
 */
namespace Belretor.Domain.Entities;

/// <summary>One outbound social post.</summary>
public sealed class SocialPost
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public Guid SeriesId { get; init; }
    public required string Body { get; init; }
    public string? Link { get; init; }

    /// <summary>bluesky | mastodon | both.</summary>
    public required string Target { get; init; }

    /// <summary>queued | succeeded | failed.</summary>
    public required string Status { get; init; }

    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}
