/*
 * Input for creating a social post, where Status may be omitted and defaults to null.
 */
namespace Belretor.Domain.Contracts;

public sealed record CreateSocialPostRequest(
    string Body,
    string Link,
    string Target,
    string? Status = null);
