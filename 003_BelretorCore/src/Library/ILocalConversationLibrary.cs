/*
 * Manages agent conversations within a series, optionally narrowed to one book. A conversation is
 * created from a scope and a title and archived against an expected revision. Its turns are paged
 * from before a cursor, twenty per page by default.
 */
namespace Belretor.Core.Library;

public interface ILocalConversationLibrary
{
    Task<IReadOnlyList<LocalAgentConversation>> ListAgentConversationsAsync(
        Guid seriesId, Guid? bookId = null, CancellationToken cancellationToken = default);
    Task<LocalAgentConversation> CreateAgentConversationAsync(
        LocalAgentScope scope, string title, CancellationToken cancellationToken = default);
    Task<LocalAgentConversation> ArchiveAgentConversationAsync(
        Guid conversationId, long expectedRevision, CancellationToken cancellationToken = default);
    Task<LocalAgentTurnPage> ListAgentTurnsPageAsync(
        Guid conversationId, int limit = 20,
        LocalAgentTurnCursor? before = null, CancellationToken cancellationToken = default);
}
