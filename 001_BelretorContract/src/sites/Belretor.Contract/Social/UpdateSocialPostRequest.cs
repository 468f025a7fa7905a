/*
 * Input for changing a social post; unlike the create request, Status must be given.
 */
namespace Belretor.Domain.Contracts;

public sealed record UpdateSocialPostRequest(
    string Body,
    string Link,
    string Target,
    string Status);
