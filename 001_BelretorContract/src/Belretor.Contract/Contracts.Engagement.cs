namespace Belretor.Domain.Contracts;

/// <summary>Anonymous public-site visit. Dimensions after Status are optional.</summary>
public sealed record EngagementHitRequest(
    string Path,
    string Method,
    int Status,
    string? VisitorHash = null,
    string? UserAgent = null,
    string? ReferrerHost = null,
    bool? IsBot = null,
    string? BotKind = null);
