/*
 * Builds chapter talk transcript rows for user and assistant turns. Both factories reject blank
 * bodies, trim the body and keep the selection range. Whitespace-only excerpts and suggestions are
 * stored as null.
 */
using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// Factories for talk transcript rows (stored as chapter_talk_messages).
public static class TalkTurn
{
    /// <summary>
    /// User rows always get a null Suggestion. The selection indices are stored as given, with no
    /// check that start precedes end.
    /// </summary>
    public static ChapterTalkMessage User(
        string body,
        int? selectionStart,
        int? selectionEnd,
        string? selectionExcerpt)
    {
        // Throws on a null, empty or whitespace body, so the trimmed Body is never empty.
        ArgumentException.ThrowIfNullOrWhiteSpace(body);
        return new ChapterTalkMessage
        {
            Role = "user",
            Body = body.Trim(),
            SelectionStart = selectionStart,
            SelectionEnd = selectionEnd,
            SelectionExcerpt = string.IsNullOrWhiteSpace(selectionExcerpt) ? null : selectionExcerpt,
            Suggestion = null,
        };
    }

    /// <summary>
    /// An empty actions list leaves ActionsJson null, as null does. Edits go to
    /// TalkEditRules.ToJson without that check.
    /// </summary>
    public static ChapterTalkMessage Assistant(
        string body,
        string? suggestion,
        int? selectionStart,
        int? selectionEnd,
        string? selectionExcerpt,
        IReadOnlyList<ChatFollowUp>? actions = null,
        IReadOnlyList<TalkEdit>? edits = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(body);
        return new ChapterTalkMessage
        {
            Role = "assistant",
            Body = body.Trim(),
            SelectionStart = selectionStart,
            SelectionEnd = selectionEnd,
            SelectionExcerpt = string.IsNullOrWhiteSpace(selectionExcerpt) ? null : selectionExcerpt,
            Suggestion = string.IsNullOrWhiteSpace(suggestion) ? null : suggestion,
            ActionsJson = actions is { Count: > 0 } ? ChatFollowUpRules.ToJson(actions) : null,
            EditsJson = TalkEditRules.ToJson(edits),
        };
    }
}
