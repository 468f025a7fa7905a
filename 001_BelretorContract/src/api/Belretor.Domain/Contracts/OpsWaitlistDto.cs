/*
 * One waitlist signup as a record, with its source, opt-in flags and whether it is registered,
 * where the registered user id is nullable.
 */
namespace Belretor.Domain.Contracts;

public sealed record OpsWaitlistDto
{
    public Guid Id { get; init; }
    public required string Email { get; init; }
    public string? Name { get; init; }
    public bool WritingSeries { get; init; }
    public bool MarketingOptIn { get; init; }
    public required string Source { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public bool Registered { get; init; }
    public Guid? RegisteredUserId { get; init; }
}
