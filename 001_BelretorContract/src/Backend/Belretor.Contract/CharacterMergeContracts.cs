/*
 * Immutable records describe a request to merge source characters into a keeper, suggested merge
 * proposals, and a per-series scan that holds its proposals.
 */
namespace Belretor.Domain.Contracts;

public sealed record MergeCharactersRequest(
    Guid KeeperId,
    IReadOnlyList<Guid> SourceIds);

public sealed record CharacterMergeProposalDto(
    Guid Id,
    string Status,
    Guid KeeperId,
    string KeeperTitle,
    IReadOnlyList<Guid> SourceIds,
    IReadOnlyList<string> SourceTitles,
    string Reason);

/// <summary>
/// Summary and Progress may be null.
/// </summary>
public sealed record CharacterMergeScanDto(
    Guid Id,
    Guid SeriesId,
    string Status,
    string? Summary,
    string? Progress,
    bool GrokConfigured,
    DateTimeOffset CreatedAt,
    IReadOnlyList<CharacterMergeProposalDto> Items);
