/*
 * A chapter's hash and reading order, keyed by book and chapter ids.
 */
namespace Belretor.Core.Library;

public sealed record LocalKnowledgeSource(Guid BookId, Guid ChapterId, string Hash, int ReadingOrder);
