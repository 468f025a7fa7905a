/*
 * Request carrying only the Guid of a note, for applying a suggestion.
 */
namespace Belretor.Domain.Contracts;

public sealed record ApplySuggestionRequest(Guid NoteId);
