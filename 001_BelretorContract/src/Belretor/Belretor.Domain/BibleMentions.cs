namespace Belretor.Domain;

public sealed record BibleMentionEntry(
    Guid Id,
    string EntryType,
    string Title,
    string BodyMarkdown,
    string? Aliases = null);

public sealed record BibleMentionTerm(Guid EntryId, string EntryType, string Text);

public sealed record BibleMention(Guid EntryId, string EntryType, string Text, int Start, int End);

/// <summary>
/// A mention, shaped the way the desktop editor paints it: its terms as text
/// rather than an offset range.
/// </summary>
public sealed record BibleMentionPaint(string Id, string EntryType, string Text);
