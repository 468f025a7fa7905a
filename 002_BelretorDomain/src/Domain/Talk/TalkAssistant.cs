namespace Belretor.Domain;

/// Parsed model reply for the talk desk.
public sealed record TalkAssistantPayload(
    string Reply,
    string Suggestion,
    IReadOnlyList<ChatFollowUp>? Actions = null,
    IReadOnlyList<TalkEdit>? Edits = null);
