namespace Belretor.Domain.Contracts;

/// <summary>
/// Mint a shareable ARC invite link for a round.
/// <paramref name="Name"/> is an optional label.
/// </summary>
public sealed record CreateArcInviteLinkRequest(string? Name = null);
