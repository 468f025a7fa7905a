/*
 * A claim's decision history within a series, with a revision counter.
 */
namespace Belretor.Core.Library;

public sealed record LocalKnowledgeDecision(
    Guid Id,
    Guid SeriesId,
    Guid ClaimId,
    string Fingerprint,
    IReadOnlyList<LocalKnowledgeDecisionEntry> History,
    long Revision = 0)
{
    /// <summary>
    /// Latest entry, so History must be non-empty; JSON skips it because it is derived.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public LocalKnowledgeDecisionEntry Current => History[^1];
}
