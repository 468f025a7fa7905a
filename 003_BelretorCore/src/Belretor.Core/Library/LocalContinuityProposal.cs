/*
 * Immutable record that serializes with System.Text.Json, holding source text, hashes, a target
 * and state, plus optional source position and request details set by initializer.
 */
using System.Text.Json.Serialization;

namespace Belretor.Core.Library;

public sealed record LocalContinuityProposal(
    Guid Id,
    Guid SeriesId,
    Guid? BookId,
    Guid? ChapterId,
    string Kind,
    string Title,
    string Body,
    string Aliases,
    string Quote,
    string SourceHash,
    Guid? TargetId,
    string TargetHash,
    string State,
    Guid? AcceptedId,
    string RequestId,
    DateTimeOffset CreatedAt,
    long Revision = 0)
{
    /// <summary>
    /// Omitted from JSON while null, so output without a known source chunk or offset carries
    /// neither property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? SourceChunkId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? SourceOffset { get; init; }
    /// <summary>
    /// Defaults to empty rather than null when left unset.
    /// </summary>
    public string RequestText { get; init; } = "";
    public string TargetSnapshot { get; init; } = "";
}
