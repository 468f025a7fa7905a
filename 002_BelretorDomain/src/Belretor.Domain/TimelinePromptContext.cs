namespace Belretor.Domain;

/// <summary>Series-wide prompt context for timeline discuss — no chapter body.</summary>
public sealed record TimelinePromptContext(
    string? ScopeLabel,
    string Manuscript,
    IReadOnlyList<string> Characters,
    IReadOnlyList<string> Places,
    IReadOnlyList<string> Threads,
    IReadOnlyList<string> ChapterTitles,
    string? CalendarLine = null,
    string? SeriesTitle = null,
    string? BookTitle = null);
