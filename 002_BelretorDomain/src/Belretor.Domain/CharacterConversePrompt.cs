/*
 * Builds prompts for talking with one character in first person, answering from the author's sheet
 * and voice notes, and parses the model's JSON into a spoken reply and an optional
 * out-of-character aside. SystemInstructions names the character and sets the rules. UserTurn
 * packs the series, book titles, the truncated sheet and voice notes, manuscript quotes, the
 * newest thread messages, an optional line to rewrite, and finally the question. Parse falls back
 * to the raw or prose text whenever the JSON is unusable, and FormatReply joins reply and aside
 * for display.
 */
using System.Text;
using System.Text.Json;

namespace Belretor.Domain;

/// <summary>
/// Converse 模式 prompt — character answers from the sheet in first person. Never writes the manuscript.
/// </summary>
public static class CharacterConversePrompt
{
    public const int SheetMaxChars = 4000;
    public const int VoiceNotesMaxChars = 2000;
    /// <summary>
    /// Used with TakeLast, so the newest eight messages are kept.
    /// </summary>
    public const int ThreadMessageLimit = 8;

    public const string AuthorWritesRule =
        "This is brainstorming. The character answers from the author’s bible. You are not writing the book. You never insert a scene into a chapter. You never overwrite the manuscript.";

    public const string JsonShape = """{"inCharacter":"spoken reply","aside":null}""";

    /// <summary>
    /// Wording the model is told to put in "aside" when the sheet and notes cannot answer.
    /// </summary>
    public const string UnanswerableAside =
        "not in the sheet — don't invent";

    /// <summary>
    /// Lines are joined with "\r\n", and characterName is inserted verbatim.
    /// </summary>
    public static string SystemInstructions(string characterName)
    {
        return
            $"You are {characterName}, as written on the author’s character sheet. {AuthorWritesRule}\r\n"
            + PreferenceTurn.SafetyPreamble + "\r\n"
            + CharacterContextPack.GroundingRule + "\r\n"
            + "Speak in this person’s voice — human, specific, and true to the sheet. Do not sound like a product, a coach, or a technician.\r\n"
            + "Stay faithful to that sheet and to the author’s voice notes. Do not invent a personality that contradicts them.\r\n"
            + $"If the sheet and notes cannot answer, say so in \"aside\" with: {UnanswerableAside}\r\n"
            + "Manuscript lines are short evidence of how the author has already written this person. Prefer them over generic tropes.\r\n"
            + $"Reply as JSON only, no markdown fence: {JsonShape}\r\n"
            + "\"inCharacter\" is the spoken reply. \"aside\" is a short out-of-character line for the author, or null when the sheet covers the question. Keep aside plain and human — never technical.\r\n"
            + "If the author offered a line of dialogue to rewrite, put the in-voice rewrite in \"inCharacter\" only. Do not write it into a chapter.";
    }

    public static string UserTurn(CharacterConverseContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var sb = new StringBuilder();
        PromptVoice.AppendWork(sb, context.SeriesTitle);
        sb.Append("Character name: ").AppendLine(context.CharacterName);
        // BookTitles may be null. When titles are present, their line adds a blank line before the
        // one that always follows, giving two blank lines before the sheet.
        if (context.BookTitles is { Count: > 0 })
        {
            sb.Append("Books in this series: ").AppendLine(string.Join("; ", context.BookTitles));
            sb.AppendLine();
        }
        sb.AppendLine();
        sb.AppendLine("Author’s character sheet:");
        // An empty sheet gets a placeholder telling the model not to invent, instead of an empty
        // section.
        sb.AppendLine(string.IsNullOrWhiteSpace(context.Sheet)
            ? "(empty — do not invent a personality)"
            : TalkPrompt.Truncate(context.Sheet, SheetMaxChars));
        sb.AppendLine();
        sb.AppendLine("Author’s voice notes / prompt (the author owns these):");
        sb.AppendLine(string.IsNullOrWhiteSpace(context.VoiceNotes)
            ? "(none)"
            : TalkPrompt.Truncate(context.VoiceNotes, VoiceNotesMaxChars));
        sb.AppendLine();
        sb.AppendLine("Short manuscript evidence (quoted lines where this name appears):");
        if (context.ManuscriptQuotes.Count == 0)
        {
            sb.AppendLine("(none yet)");
        }
        else
        {
            // Quotes are listed in full here, with no count limit or truncation.
            foreach (var quote in context.ManuscriptQuotes)
            {
                sb.Append("- ").AppendLine(quote);
            }
        }

        if (context.RecentThread.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Recent converse:");
            foreach (var line in context.RecentThread.TakeLast(ThreadMessageLimit))
            {
                sb.Append(line.Role).Append(": ").AppendLine(TalkPrompt.Truncate(line.Body, 1200));
            }
        }

        sb.AppendLine();
        // A non-blank LineToSay is trimmed and placed just before the question.
        if (!string.IsNullOrWhiteSpace(context.LineToSay))
        {
            sb.AppendLine(
                "The author wrote this line. How would you say it? Reply in character only — do not write it into a chapter:");
            sb.AppendLine(context.LineToSay.Trim());
        }

        sb.AppendLine("Author’s question or scenario:");
        sb.AppendLine(context.Question);
        return sb.ToString();
    }

    public static CharacterConversePayload Parse(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return new CharacterConversePayload("I have nothing to add.");
        }

        var trimmed = content.Trim();
        // The fence removal is the same as CharacterCastTalkPrompt.StripFence, done inline.
        if (trimmed.StartsWith("```", StringComparison.Ordinal))
        {
            var newline = trimmed.IndexOf('\n');
            if (newline >= 0)
            {
                trimmed = trimmed[(newline + 1)..];
            }
            if (trimmed.EndsWith("```", StringComparison.Ordinal))
            {
                trimmed = trimmed[..^3].Trim();
            }
        }

        try
        {
            using var document = JsonDocument.Parse(trimmed);
            var root = document.RootElement;
            // If the root is not an object, or "inCharacter" is not a string or null, an
            // InvalidOperationException is thrown and the catch below falls back to prose.
            var inCharacter = root.TryGetProperty("inCharacter", out var inProp) ? inProp.GetString() : null;
            var aside = root.TryGetProperty("aside", out var asideProp) && asideProp.ValueKind == JsonValueKind.String
                ? asideProp.GetString()
                : null;

            // A null or blank inCharacter becomes the whole raw text. For example,
            // {"inCharacter":"","aside":"x"} yields the JSON text itself as the reply, with aside
            // "x".
            if (string.IsNullOrWhiteSpace(inCharacter))
            {
                inCharacter = trimmed;
            }

            // Blank asides become null, so FormatReply adds no empty parentheses.
            if (string.IsNullOrWhiteSpace(aside))
            {
                aside = null;
            }

            return new CharacterConversePayload(inCharacter.Trim(), aside);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return new CharacterConversePayload(TalkDisplay.Prose(trimmed));
        }
    }

    /// <summary>
    /// With InCharacter "Fine." and Aside "not in the sheet", this returns "Fine.\n\n(not in the
    /// sheet)". With no aside, only "Fine." is returned.
    /// </summary>
    public static string FormatReply(CharacterConversePayload payload)
    {
        if (string.IsNullOrWhiteSpace(payload.Aside))
        {
            return payload.InCharacter;
        }

        return payload.InCharacter + "\n\n(" + payload.Aside.Trim() + ")";
    }
}
