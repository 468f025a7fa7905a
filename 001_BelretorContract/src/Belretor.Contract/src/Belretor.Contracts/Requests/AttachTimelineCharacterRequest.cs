/*
 * Immutable request carrying a single entry identifier, compared by value.
 */
namespace Belretor.Domain.Contracts;

public sealed record AttachTimelineCharacterRequest(Guid EntryId);
