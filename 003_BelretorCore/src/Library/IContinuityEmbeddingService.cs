/*
 * Contract for embedding text and counting its tokens, with a flag separating query text from
 * stored text.
 */
namespace Belretor.Core.Library;

public interface IContinuityEmbeddingService
{
    ContinuityEmbeddingIdentity Identity { get; }
    string Status { get; }
    int CountTokens(string text, bool query);
    Task<ContinuityEmbedding> EmbedAsync(string text, bool query, CancellationToken ct = default);
}
