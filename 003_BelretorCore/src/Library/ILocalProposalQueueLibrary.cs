/*
 * Adds continuity proposal paging, filtered by state, book and kind, to agent proposal paging, and
 * lists the continuity proposals tied to given turn ids.
 */
namespace Belretor.Core.Library;

public interface ILocalProposalQueueLibrary : ILocalAgentProposalLibrary
{
    Task<LocalContinuityProposalPage> ListContinuityProposalsPageAsync(
        Guid seriesId, int offset = 0, int limit = 20, string? state = null, Guid? bookId = null,
        string? kind = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LocalContinuityProposal>> ListRequestContinuityProposalsAsync(
        Guid seriesId, IReadOnlyList<Guid> turnIds, CancellationToken cancellationToken = default);
}
