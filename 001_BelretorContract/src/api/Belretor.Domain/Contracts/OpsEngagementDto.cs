/*
 * Gathers one traffic report: the query settings (Days, Client, the not-found and bot switches)
 * travel with the totals, hourly and daily chart series, per-route rows, top pages, referrers and
 * a bot breakdown by kind.
 */
namespace Belretor.Domain.Contracts;

/// <summary>
/// Engagement signals: marketing-site and API traffic, not-found counts,
/// and human vs bot visitors and hits.
/// </summary>
public sealed class OpsEngagementDto
{
    public int Days { get; init; }
    public required string Client { get; init; }
    public bool IncludeNotFound { get; init; }
    public bool IncludeBots { get; init; }

    /// <summary>
    /// These totals are long, which holds counts far past the int limit of about 2.1 billion.
    /// </summary>
    public long NotFoundCount { get; init; }
    public long MarketingTotal { get; init; }
    public long ApiTotal { get; init; }
    public long HumanVisitors { get; init; }
    public long BotVisitors { get; init; }
    public long HumanHits { get; init; }
    public long BotHits { get; init; }

    /// <summary>
    /// Every list property defaults to an empty collection, so a report with no data in a series
    /// carries an empty list rather than null.
    /// </summary>
    public IReadOnlyList<OpsChartPointDto> MarketingByHour { get; init; } = [];
    public IReadOnlyList<OpsChartPointDto> ApiByHour { get; init; } = [];
    public IReadOnlyList<OpsChartPointDto> HumanVisitorsByDay { get; init; } = [];
    public IReadOnlyList<OpsChartPointDto> BotVisitorsByDay { get; init; } = [];
    public IReadOnlyList<OpsEngagementRowDto> MarketingPages { get; init; } = [];
    public IReadOnlyList<OpsEngagementRowDto> ApiCalls { get; init; } = [];

    public IReadOnlyList<OpsEngagementPageDto> TopPages { get; init; } = [];
    public IReadOnlyList<OpsReferrerDto> Referrers { get; init; } = [];
    public IReadOnlyList<OpsBotKindDto> BotBreakdown { get; init; } = [];
}

/// <summary>
/// A top-page row: hits and unique visitors for one path, tagged with its source.
/// </summary>
public sealed class OpsEngagementPageDto
{
    public required string Path { get; init; }
    public required string Source { get; init; }
    public long Hits { get; init; }
    public long UniqueVisitors { get; init; }
}

public sealed class OpsReferrerDto
{
    public required string Host { get; init; }
    public long Hits { get; init; }
    public long UniqueVisitors { get; init; }
}

public sealed class OpsBotKindDto
{
    public required string Kind { get; init; }
    public required string Label { get; init; }
    public long Visitors { get; init; }
    public long Hits { get; init; }
}

/// <summary>
/// A per-route row keyed by path, method, client and status code, with its count.
/// </summary>
public sealed class OpsEngagementRowDto
{
    public required string Path { get; init; }
    public required string Method { get; init; }
    public required string Client { get; init; }
    public int Status { get; init; }
    public long Count { get; init; }
}
