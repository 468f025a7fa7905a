/*
 * Pages a series' agent reference proposals, with filters for state, book and kind, and reads a
 * single turn by id, which may return null.
 */
namespace Belretor.Core.Library;

public interface ILocalAgentProposalLibrary
{
    Task<LocalAgentReferencePage> ListAgentReferenceProposalsPageAsync(
        Guid seriesId, int offset = 0, int limit = 20, string? state = null,
        Guid? bookId = null, CancellationToken cancellationToken = default, string? kind = null);

    Task<LocalAgentTurn?> ReadAgentTurnAsync(Guid turnId, CancellationToken cancellationToken = default);
}
