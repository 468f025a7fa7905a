/*
 * Shapes the engagement roster: a paged list of author rows, each with a head score, its baseline
 * and a dropping flag next to the component axes, plus a detail payload that pairs one such row
 * with the author's funnel checklist and a daily activity series.
 */
namespace Belretor.Domain.Contracts;

public sealed class OpsEngagementAuthorListDto
{
    public IReadOnlyList<OpsEngagementAuthorDto> Items { get; init; } = [];
    public int Total { get; init; }
    public int Page { get; init; }
    public int PageSize { get; init; }
    public required string Sort { get; init; }
    public required string Dir { get; init; }
    public bool DroppingOnly { get; init; }
}

/// <summary>One roster row: head score plus its component axes.</summary>
public sealed class OpsEngagementAuthorDto
{
    public Guid Id { get; init; }
    public required string DisplayName { get; init; }
    public required string Email { get; init; }
    public required string Plan { get; init; }

    public int Score { get; init; }
    public int Baseline { get; init; }
    public bool Dropping { get; init; }
    public int Recency { get; init; }
    public int Active { get; init; }
    public int Writing { get; init; }
    public int Features { get; init; }
    public required string Formula { get; init; }

    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? LastActiveAt { get; init; }
    public DateTimeOffset? LastWroteAt { get; init; }
    /// <summary>
    /// The day counts are plain integers beside the matching last-seen timestamps, which stay null
    /// when they are never set.
    /// </summary>
    public int ActiveDays { get; init; }
    public int WriteDays { get; init; }
    public int FeatureDays { get; init; }
}

/// <summary>Detail payload for one author.</summary>
public sealed class OpsEngagementAuthorDetailDto
{
    public required OpsEngagementAuthorDto Summary { get; init; }
    /// <summary>
    /// Funnel and ActivityByDay default to an empty checklist and an empty list, so a detail built
    /// without them serializes empty values rather than null.
    /// </summary>
    public OpsAuthorFunnelDto Funnel { get; init; } = new();

    /// <summary>Daily activity series for the author.</summary>
    public IReadOnlyList<OpsChartPointDto> ActivityByDay { get; init; } = [];
}
