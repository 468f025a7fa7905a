/*
 * Immutable records for a local book analysis run and its review output: findings cite evidence
 * quotes and may carry a suggested edit, while optional null-valued members are left out of JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace Belretor.Core.Library;

public sealed record LocalBookAnalysisRun(
    Guid Id, Guid SeriesId, Guid BookId, string Kind, string State,
    IReadOnlyList<LocalBookAnalysisPlanChunk> Plan,
    string AuthorRequest, string Model, string WritingPreferences,
    DateTimeOffset CreatedAt, string Error = "", long Revision = 0)
{
    public Guid? OriginTurnId { get; init; }
    /// <summary>
    /// Left out of serialized JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? SeriesGuidance { get; init; }
}

/// <summary>
/// Locates a quoted passage by chunk, chapter, source hash and offset.
/// </summary>
public sealed record LocalAnalysisEvidence(Guid ChunkId, Guid ChapterId, string SourceHash, int Offset, string Quote);
public sealed record LocalReviewEdit(LocalAnalysisEvidence Source, string Replacement);

public sealed record LocalReviewFinding(Guid Id, string Category, string Title, string Explanation, IReadOnlyList<LocalAnalysisEvidence> Evidence)
{
    /// <summary>
    /// Defaults to an empty array, so unset findings serialize an empty list.
    /// </summary>
    public IReadOnlyList<Guid> EntityIds { get; init; } = Array.Empty<Guid>();
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Recommendation { get; init; }
    /// <summary>
    /// When present, pairs one evidence location with its replacement text.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public LocalReviewEdit? Edit { get; init; }
}
