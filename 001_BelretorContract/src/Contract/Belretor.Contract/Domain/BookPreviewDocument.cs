/*
 * Immutable record carrying a book's preview HTML, a stale flag and a nullable build timestamp.
 */
namespace Belretor.Domain;
public sealed record BookPreviewDocument(
    Guid BookId,
    string Html,
    bool Stale,
    DateTimeOffset? BuiltAt);
