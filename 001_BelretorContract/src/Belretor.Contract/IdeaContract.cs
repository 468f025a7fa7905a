namespace Belretor.Domain.Contracts;

public sealed record MoveIdeaCardRequest(string Column, IReadOnlyList<Guid> OrderedIds);

// Grok-assisted development for the Idea Board (conversation phases). `kind` is the
// board column a human selected for the suggestions; `prompt` is their optional steer.
public sealed record SuggestIdeasRequest(string Step, string Kind, string Prompt);

public sealed record IdeaSuggestionDto(string Kind, string Title, string Body);

public sealed record SuggestIdeasResultDto(
    bool GrokConfigured,
    string Message,
    IReadOnlyList<IdeaSuggestionDto> Suggestions,
    Guid? Id = null,
    string Status = "",
    string Progress = "",
    string Step = "");

// A human pins a board-card idea into the Bible. Supply an existing entry
// (BibleEntryId) to move it to Canonical, or a type (CreateEntryType) to create one
// from the idea. Exactly one should be set.
public sealed record PinIdeaCardRequest(Guid? BibleEntryId, string? CreateEntryType);

// One turn of the per-board-card Idea Talk conversation (user or assistant).
public sealed record IdeaTalkMessageDto(
    Guid Id,
    string Role,
    string Body,
    DateTimeOffset CreatedAt,
    IReadOnlyList<IdeaBoardAction>? BoardActions = null);
