/*
 * Stores agent turns per book and records decisions on what each turn proposed. A reference
 * proposal is either accepted with an edit, which returns a bible entry, or dismissed. Manuscript
 * proposals take an accepted flag per turn, while chapter edits take one per proposal id within
 * the turn.
 */
namespace Belretor.Core.Library;

public interface ILocalAgentLibrary
{
    Task<IReadOnlyList<LocalAgentTurn>> ListAgentTurnsAsync(
        Guid bookId, CancellationToken cancellationToken = default);

    Task SaveAgentTurnAsync(LocalAgentTurn turn, CancellationToken cancellationToken = default);

    Task<LocalBibleEntry> AcceptAgentReferenceAsync(
        Guid turnId, Guid proposalId, LocalReferenceEdit edit,
        CancellationToken cancellationToken = default);

    Task DismissAgentReferenceAsync(Guid turnId, Guid proposalId,
        CancellationToken cancellationToken = default);

    Task DecideManuscriptProposalAsync(Guid turnId, bool accepted,
        CancellationToken cancellationToken = default);

    Task DecideChapterEditAsync(Guid turnId, Guid proposalId, bool accepted,
        CancellationToken cancellationToken = default);
}
