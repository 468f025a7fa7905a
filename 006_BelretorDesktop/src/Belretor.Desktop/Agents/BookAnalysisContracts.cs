/*
 * Immutable records for a book analysis step: a request bundling a run, its current chunk and
 * related chunks, an output of summary, review findings and extracted claims, and a progress
 * report of completed against total.
 */
using Belretor.Core.Library;

namespace Belretor.Desktop.Agents;

public sealed record BookReviewCandidate(
    string Category,
    string Title,
    string Explanation,
    IReadOnlyList<LocalAnalysisEvidence> Evidence)
{
    /// <summary>
    /// Defaults to an empty array, so readers can enumerate it without a null check when no
    /// entities are set.
    /// </summary>
    public IReadOnlyList<Guid> EntityIds { get; init; } = Array.Empty<Guid>();
    public string Recommendation { get; init; }
    public LocalReviewEdit? Edit { get; init; }
}

public sealed record BookExtractionCandidate(
    string Kind,
    string Name,
    string Aliases,
    string Claim,
    string EpistemicStatus,
    IReadOnlyList<LocalAnalysisEvidence> Evidence);

public sealed record BookAnalysisOutput(
    string Summary,
    IReadOnlyList<BookReviewCandidate> Findings,
    IReadOnlyList<BookExtractionCandidate> Extracted);

public sealed record BookAnalysisRequest(
    string Kind,
    LocalBookAnalysisRun Run,
    LocalBookAnalysisChunk Chunk,
    IReadOnlyList<LocalBookAnalysisChunk> Sources,
    IReadOnlyList<LocalBookAnalysisChunk> Inputs)
{
    /// <summary>
    /// Empty when no supporting context is supplied.
    /// </summary>
    public string SupportingContextJson { get; init; } = "";
}

public sealed record BookAnalysisProgress(
    Guid RunId,
    int Complete,
    int Total,
    string Phase,
    string Chapter);
