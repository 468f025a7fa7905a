/*
 * Summarises the author funnel: an author count, one step per stage with its reached count, total
 * and share, and a per-author drill-down whose rows wrap the same checklist type used on the
 * author detail.
 */
namespace Belretor.Domain.Contracts;

public sealed class OpsFunnelDto
{
    public int Authors { get; init; }
    public IReadOnlyList<OpsFunnelStepDto> Steps { get; init; } = [];

    /// <summary>Per-author drill-down.</summary>
    public IReadOnlyList<OpsAuthorFunnelRowDto> AuthorsDetail { get; init; } = [];
}

public sealed class OpsFunnelStepDto
{
    public required string Kind { get; init; }
    public required string Label { get; init; }
    public int Reached { get; init; }
    public int Total { get; init; }
    public double Share { get; init; }
}

public sealed class OpsAuthorFunnelRowDto
{
    public Guid Id { get; init; }
    public required string DisplayName { get; init; }
    public required string Email { get; init; }
    public required string Plan { get; init; }

    /// <summary>
    /// Defaults to an empty checklist when not set.
    /// </summary>
    public OpsAuthorFunnelDto Funnel { get; init; } = new();
}
