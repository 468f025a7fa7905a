/*
 * Outgoing shape of a social post, carrying its series id, copy text, intent URL and timestamps.
 */
namespace Belretor.Domain.Contracts;

public sealed record SocialPostDto(
    Guid Id,
    Guid SeriesId,
    string Body,
    string Link,
    string Target,
    string Status,
    string CopyText,
    string IntentUrl,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
