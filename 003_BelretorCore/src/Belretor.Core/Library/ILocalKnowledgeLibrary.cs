/*
 * Storage contract for one series' knowledge: it lists entities, claims and decisions by series
 * id, saves entities and claims, and records a decision on a claim with an expected revision.
 * Reconciliation has a default body, so implementers need not provide it.
 */
namespace Belretor.Core.Library;

public interface ILocalKnowledgeLibrary
{
    Task<IReadOnlyList<LocalKnowledgeEntity>> ListKnowledgeEntitiesAsync(Guid seriesId, CancellationToken ct = default);
    Task<IReadOnlyList<LocalKnowledgeClaim>> ListKnowledgeClaimsAsync(Guid seriesId, CancellationToken ct = default);
    Task<IReadOnlyList<LocalKnowledgeDecision>> ListKnowledgeDecisionsAsync(Guid seriesId, CancellationToken ct = default);
    Task<LocalKnowledgeEntity> SaveKnowledgeEntityAsync(LocalKnowledgeEntity entity, CancellationToken ct = default);
    Task<LocalKnowledgeClaim> SaveKnowledgeClaimAsync(LocalKnowledgeClaim claim, CancellationToken ct = default);
    Task<LocalKnowledgeDecision> DecideKnowledgeAsync(Guid claimId, string decision, LocalKnowledgeAssertion? correction, string? note, long expectedRevision, CancellationToken ct = default);

    /// <summary>
    /// The default returns a faulted task instead of throwing, so NotSupportedException surfaces
    /// only when the caller awaits it.
    /// </summary>
    Task ReconcileContinuityContextAsync(
        Guid seriesId,
        string kind,
        Guid recordId,
        string expectedRecordHash,
        string expectedDecisions,
        bool allow = true,
        CancellationToken ct = default)
        => Task.FromException(new NotSupportedException("Author context reconciliation is unavailable."));

}
