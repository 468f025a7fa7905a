namespace Belretor.Domain;

/// <summary>
/// An idea/note card as the LLM sees it.
/// </summary>
public sealed record IdeaBoardCardContext(
    Guid Id, string Kind, string Title, string Body, string Column, string Labels);
