/*
 * Immutable records for canon work: one analysis per scene of a chapter, a review run per book,
 * and a cached review result keyed by book and fingerprint.
 */
namespace Belretor.Domain.Entities;

public sealed record CanonSceneAnalysis
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public Guid SeriesId { get; init; }
    public Guid BookId { get; init; }
    public Guid ChapterId { get; init; }
    public int SceneIndex { get; init; }
    /// <summary>
    /// Every string in these records defaults to the empty string rather than null, so a record
    /// built without them still holds non-null text.
    /// </summary>
    public string ContentHash { get; init; } = "";
    public string Status { get; init; } = "";
    public string Progress { get; init; } = "";
    public string Summary { get; init; } = "";
    public string AnalysisVersion { get; init; } = "";
    public string PromptVersion { get; init; } = "";
    public string ReadState { get; init; } = "";
    public string Provider { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    /// <summary>
    /// AnalysedAt is the only nullable timestamp here; CreatedAt and UpdatedAt default to
    /// DateTimeOffset's default value when not set.
    /// </summary>
    public DateTimeOffset? AnalysedAt { get; init; }
}

public sealed record CanonFactReviewRun
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public Guid SeriesId { get; init; }
    public Guid BookId { get; init; }
    public string Status { get; init; } = "";
    public string Summary { get; init; } = "";
    public DateTimeOffset UpdatedAt { get; init; }
}

/// <summary>
/// The cache holds only a BookId, a Fingerprint and a Result string, with no user or timestamp
/// fields.
/// </summary>
public sealed record CanonFactReviewCache
{
    public Guid BookId { get; init; }
    public string Fingerprint { get; init; } = "";
    public string Result { get; init; } = "";
}
