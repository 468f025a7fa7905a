/*
 * Builds the system and user prompts for the cast chat, where the model helps merge and update
 * character sheets, and turns its JSON answer into a note plus cast actions. SystemInstructions
 * sets the rules and the tool list, and `tasksEnabled` decides whether edits to many sheets go out
 * as one sweep task or apply at once. UserTurn lists sheets with their ids, duplicate and
 * shared-name hints, recent chat and then the author's question, so the model can copy ids into
 * its actions. ParseReply strips a code fence and reads "reply", handing the JSON root to
 * CharacterCastActionRules.Parse. Whenever the text is not a JSON object, it falls back to showing
 * the text as prose with no actions.
 */
using System.Text;
using System.Text.Json;

namespace Belretor.Domain;

/// <summary>
/// Cast模式 prompt — help merge, update, and name the right people. Never writes a chapter.
/// </summary>
public static class CharacterCastTalkPrompt
{
    /// <summary>
    /// Limit passed to TalkPrompt.Truncate for each sheet body in the character list.
    /// </summary>
    public const int SheetMaxChars = 400;
    /// <summary>
    /// Only the first 80 entries of context.Characters are listed, and any later ones never reach
    /// the model.
    /// </summary>
    public const int BibleEntryLimit = 80;
    public const int QuoteLimit = 8;

    public const string AuthorWritesRule =
        "The author writes. You help manage this series cast. You never write a chapter. There is no generate-this-chapter button. "
        + "Do not create a new character sheet for a first name, last name, nickname, or alias of someone already on the list — merge into that sheet, or put the extra name in aliases.";

    /// <summary>
    /// The answer format the model must return. ParseReply reads "reply" and gives the whole root
    /// to CharacterCastActionRules.Parse for "castActions".
    /// </summary>
    public const string JsonShape = """{"reply":"your note to the author","castActions":[]}""";

    /// <summary>
    /// When `tasksEnabled` is true, sweep_characters is offered and changes to two or more sheets
    /// must become one task the author accepts on Tasks. When it is false, every cast action is
    /// applied by the desk at once.
    /// </summary>
    public static string SystemInstructions(string authorLocale, bool tasksEnabled = false)
    {
        var toolLine = tasksEnabled
            ? "merge_characters, update_character, sweep_characters"
            : "merge_characters, update_character";

        var actionRules = tasksEnabled
            ? "Short, schema-safe work on one sheet stays in this conversation (update_character or a named merge_characters). That applies immediately.\n"
              + "When the author asks to update two or more sheets, refresh the cast, or sweep ages / roles / facts across characters, emit one sweep_characters action instead of many updates. That becomes a task the author watches on Tasks. Do not apply those sheet writes here.\n"
              + "sweep_characters: optional instruction (what to change), optional titles (which sheets; omit for the whole cast). Never a chapter. In \"reply\", say the work is on Tasks and nothing is written until they accept."
            : "When the author asks you to merge duplicates or update a sheet, emit castActions using those tools. The desk applies those immediately. The author will see the grid refresh.";

        // The parts are joined in a fixed order, each ending in "\n". The action limit is written
        // into the text as the literal 4.
        return
            "You are Belretor, a fiction writing desk. " + AuthorWritesRule + "\n"
            + PromptVoice.Instructions + "\n"
            + PreferenceTurn.SafetyPreamble + "\n"
            + CharacterContextPack.GroundingRule + "\n"
            + "This is the series character list. Prefer existing sheets. First name, full name, and last name of the same person are one sheet — never three.\n"
            + PromptVoice.LocaleLine(authorLocale) + "\n"
            + $"Reply as JSON only, no markdown fence: {JsonShape}\n"
            + "Put the note the author should read in \"reply\" — friendly, specific to this cast, never technical. Point out likely duplicates. Ask before merging when two people might share a first name.\n"
            + $"When the author asks you to change the cast, emit castActions using these MCP tools: {toolLine}.\n"
            + $"{actionRules}\n"
            + "Each castAction: tool, then fields for that tool.\n"
            + $"{DeskMcpCatalog.MergeCharacters}: keeperId or keeperTitle (the sheet to keep — prefer the fullest name), sourceIds or sourceTitles (the sheets to fold in). Copy ids from the list. Folded names become aliases. Timeline links and portraits follow the keeper. Never merge two people who only share a common first name when other full names also use it.\n"
            + $"{DeskMcpCatalog.UpdateCharacter}: entryId or title to pick the sheet, then optional title, role, aliases, gender, age, origin, lives, appearance, background, personality, skills, flaws, voiceNotes, body, bodyAppend.\n"
            + $"Omit castActions when you are only discussing. At most {4} castActions. Never return a chapter. Never mention tools or JSON in \"reply\".";
    }

    public static string UserTurn(CharacterCastTalkPromptContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var sb = new StringBuilder();
        PromptVoice.AppendWork(sb, context.SeriesTitle);
        sb.AppendLine("Series characters (copy ids when you merge or update):");
        if (context.Characters.Count == 0)
        {
            sb.AppendLine("(none yet)");
        }
        else
        {
            // Each line reads "- [id] Title — role (aliases: …) — body", and blank role, aliases
            // or body are left out. For example, id 7, Title "Ana", no role, aliases "Annie" and a
            // 500-character body give "- [7] Ana (aliases: Annie) — " followed by the body
            // truncated at 400.
            foreach (var entry in context.Characters.Take(BibleEntryLimit))
            {
                sb.Append("- [").Append(entry.Id).Append("] ").Append(entry.Title);
                if (!string.IsNullOrWhiteSpace(entry.Role))
                {
                    sb.Append(" — ").Append(entry.Role);
                }
                if (!string.IsNullOrWhiteSpace(entry.Aliases))
                {
                    sb.Append(" (aliases: ").Append(entry.Aliases).Append(')');
                }
                if (!string.IsNullOrWhiteSpace(entry.Body))
                {
                    sb.Append(" — ").Append(TalkPrompt.Truncate(entry.Body, SheetMaxChars));
                }

                sb.AppendLine();
            }
        }

        // Both hint sections appear only when their list is non-empty, so no empty heading is
        // sent. The hint strings arrive already formatted and are printed as given.
        if (context.DuplicateGroups.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Possible duplicates (same person under different names — prefer merge, never a new sheet):");
            foreach (var hint in context.DuplicateGroups)
            {
                sb.Append("- ").AppendLine(hint);
            }
        }

        if (context.SharedNameHints.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Shared names that may be different people — ask before merging:");
            foreach (var hint in context.SharedNameHints)
            {
                sb.Append("- ").AppendLine(hint);
            }
        }

        if (context.RecentThread.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Recent chat:");
            // Take(8) keeps the first eight lines of RecentThread in list order, each body
            // truncated at 600.
            foreach (var line in context.RecentThread.Take(8))
            {
                sb.Append(line.Role).Append(": ");
                sb.AppendLine(TalkPrompt.Truncate(line.Body, 600));
            }
        }

        sb.AppendLine();
        // The author's question always comes last, after a blank line.
        sb.Append("Author: ").AppendLine(context.Question);
        return sb.ToString();
    }

    public static CharacterCastTalkPayload ParseReply(string content)
    {
        // Null, empty or whitespace content gives a fixed note and no actions.
        if (string.IsNullOrWhiteSpace(content))
        {
            return new CharacterCastTalkPayload("I have nothing to add.");
        }

        var trimmed = StripFence(content.Trim());

        try
        {
            using var document = JsonDocument.Parse(trimmed);
            var root = document.RootElement;
            // Valid JSON that is not an object, such as an array or a bare string, is shown as
            // prose with no actions.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new CharacterCastTalkPayload(TalkDisplay.Prose(trimmed));
            }

            // A missing, non-string or blank "reply" falls back to the whole text as prose, while
            // cast actions are still read from the root.
            var reply = root.TryGetProperty("reply", out var replyProp) && replyProp.ValueKind == JsonValueKind.String ? replyProp.GetString() : null;
            if (string.IsNullOrWhiteSpace(reply))
            {
                reply = TalkDisplay.Prose(trimmed);
            }

            return new CharacterCastTalkPayload(
                reply,
                CharacterCastActionRules.Parse(root));
        }
        catch (JsonException)
        {
            return new CharacterCastTalkPayload(TalkDisplay.Prose(trimmed));
        }
    }

    /// <summary>
    /// Text not opening with ``` is returned unchanged. Otherwise everything through the first
    /// newline (the fence and any language tag) is dropped, then a trailing ``` is removed and the
    /// rest trimmed. So "```json\n{…}\n```" becomes "{…}". A one-line "```{}```" has no newline, so
    /// it becomes "```{}", which fails to parse and ends up as prose.
    /// </summary>
    private static string StripFence(string trimmed)
    {
        if (!trimmed.StartsWith("```", StringComparison.Ordinal))
        {
            return trimmed;
        }

        var newline = trimmed.IndexOf('\n');
        if (newline >= 0)
        {
            trimmed = trimmed[(newline + 1)..];
        }

        if (trimmed.EndsWith("```", StringComparison.Ordinal))
        {
            trimmed = trimmed[..^3].Trim();
        }

        return trimmed;
    }
}

/// <summary>
/// CastActions is null on every fallback path of ParseReply.
/// </summary>
public sealed record CharacterCastTalkPayload(
    string Reply,
    IReadOnlyList<CharacterCastAction>? CastActions = null);

/// <summary>
/// UserTurn writes these inputs in this order: series title, Characters, DuplicateGroups,
/// SharedNameHints, RecentThread, then Question.
/// </summary>
public sealed record CharacterCastTalkPromptContext(
    IReadOnlyList<TalkBibleEntry> Characters,
    IReadOnlyList<string> DuplicateGroups,
    IReadOnlyList<string> SharedNameHints,
    string Question,
    IReadOnlyList<TalkThreadLine> RecentThread,
    string SeriesTitle);
