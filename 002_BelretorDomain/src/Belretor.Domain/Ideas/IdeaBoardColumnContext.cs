namespace Belretor.Domain;

/// <summary>
/// A board column's title and slug for the LLM brief.
/// </summary>
public sealed record IdeaBoardColumnContext(string Title, string Slug);
