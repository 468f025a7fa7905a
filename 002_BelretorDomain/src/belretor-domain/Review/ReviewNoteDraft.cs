/*
 * Holds a drafted review note: optional span and chapter, quote, note and suggestion.
 */
namespace Belretor.Domain;

public sealed record ReviewNoteDraft(
    int? SpanStart,
    int? SpanEnd,
    string Quote,
    string Note,
    string Suggestion,
    Guid? ChapterId = null);
