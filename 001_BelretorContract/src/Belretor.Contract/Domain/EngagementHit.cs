namespace Belretor.Domain;

/// <summary>
/// What one request means to engagement, hour-bucketed: the request's hour, door, path, method,
/// response status, which client made it, and whether the caller is a bot.
/// </summary>
/// <param name="Day">UTC date derived from the hour.</param>
/// <param name="HourUtc">The hour, truncated to the UTC hour (minute, second and offset zeroed).</param>
/// <param name="Source">Normalised door: marketing for trusted site traffic, otherwise api.</param>
/// <param name="Path">The request path (a marketing path is bucketed to the site's known pages).</param>
/// <param name="Method">HTTP method, upper-cased.</param>
/// <param name="Status">HTTP status code, or 0 when none was recorded.</param>
/// <param name="Client">Normalised client: web, marketing, admin or other.</param>
/// <param name="VisitorHash">Visitor hash, trimmed and lower-cased. Null when there is none.</param>
/// <param name="IsBot">Whether the hit is bot traffic.</param>
/// <param name="BotKind">The kind of caller, from <see cref="BotKinds"/>.</param>
/// <param name="UserAgent">The normalised user agent. Null when there is none.</param>
/// <param name="ReferrerHost">Where the visitor came from, host only. Null for direct traffic.</param>
public readonly record struct EngagementHit(
    DateOnly Day,
    DateTimeOffset HourUtc,
    string Source,
    string Path,
    string Method,
    int Status,
    string Client,
    string? VisitorHash = null,
    bool IsBot = false,
    string BotKind = "human",
    string? UserAgent = null,
    string? ReferrerHost = null);
