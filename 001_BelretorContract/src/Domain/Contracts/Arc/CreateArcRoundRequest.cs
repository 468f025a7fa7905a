using System;

namespace Belretor.Domain.Contracts;

/// <summary>
/// Create an ARC round with an optional expiry.
/// </summary>
public sealed record CreateArcRoundRequest(DateTimeOffset? ExpiresAt = null);
