/*
 * Reconsiders continuity proposals by id, which may return null, and agent references by turn id
 * and proposal id.
 */
namespace Belretor.Core.Library;

public interface ILocalProposalReviewLibrary
{
    Task<LocalContinuityProposal?> ReconsiderContinuityProposalAsync(
        Guid proposalId, CancellationToken cancellationToken = default);

    Task<LocalContinuityProposal> ReconsiderAgentReferenceAsync(
        Guid turnId, Guid proposalId, CancellationToken cancellationToken = default);
}
