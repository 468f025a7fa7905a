/*
 * Immutable records carry a custom prompt and a list of memory entries, plus the request bodies
 * for updating the prompt and for creating, editing and reordering memories.
 */
namespace Belretor.Domain.Contracts;

public sealed record AuthorAiDto(
	string CustomPrompt,
	IReadOnlyList<AuthorAiMemoryDto> Memories);

public sealed record UpdateAuthorAiPromptRequest(string CustomPrompt);

/// <summary>
/// Body may be omitted and then defaults to null.
/// </summary>
public sealed record CreateAuthorAiMemoryRequest(string Title, string? Body = null);

public sealed record UpdateAuthorAiMemoryRequest(string Title, string? Body = null);

public sealed record ReorderAuthorAiMemoriesRequest(IReadOnlyList<Guid> MemoryIds);
