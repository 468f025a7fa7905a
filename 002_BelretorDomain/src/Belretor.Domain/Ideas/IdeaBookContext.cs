/*
 * Immutable record, compared by value, holding a book's id, title and optional subtitle.
 */
namespace Belretor.Domain;

public sealed record IdeaBookContext(Guid Id, string Title, string? Subtitle);
