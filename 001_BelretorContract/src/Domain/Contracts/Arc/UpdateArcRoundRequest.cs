using System;

namespace Belretor.Domain.Contracts;

/// <summary>
/// Change a round's expiry and, optionally, its status.
/// </summary>
public sealed record UpdateArcRoundRequest(DateTimeOffset? ExpiresAt, string? Status = null);
