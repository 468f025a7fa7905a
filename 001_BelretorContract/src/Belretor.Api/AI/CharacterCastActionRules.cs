/*
 * Turns loosely shaped JSON objects that describe character-sheet operations into
 * CharacterCastAction records, and turns those records back into JSON. Parse reads at most
 * MaxPerReply entries from a "castActions" array on a reply object. FromJson reads a bare array
 * with no cap and returns an empty list on malformed JSON. Both hand each element to FromElement,
 * which accepts several alternative key names and tool spellings, truncates and trims the text,
 * and drops entries that leave nothing to act on. ToJson writes records with one fixed key per
 * field, while Label and AppliedAny read records for display and status.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using Belretor.Domain;

namespace Belretor.Domain;

public static class CharacterCastActionRules
{
    /// <summary>
    /// The cap is applied only by Parse; FromJson keeps every valid element it finds.
    /// </summary>
    public const int MaxPerReply = 4;
    /// <summary>
    /// FromElement passes these limits to TextLimit.Truncate before calling Trim, so the limit
    /// counts leading and trailing whitespace.
    /// </summary>
    public const int BodyMaxChars = 20_000;
    public const int BodyAppendMaxChars = 4_000;
    public const int VoiceMaxChars = 2_000;

    /// <summary>
    /// Expects a canonical name, so run NormaliseTool first; a raw alias such as "merge" returns
    /// false here.
    /// </summary>
    public static bool IsCastTool(string tool) =>
        tool is "merge_characters" or "update_character" or "sweep_characters";

    /// <summary>
    /// Trims and lowercases before matching, so " Merge " becomes "merge_characters". An unknown
    /// value comes back trimmed but in its original case ("Rename" stays "Rename", which IsCastTool
    /// rejects), and null becomes "".
    /// </summary>
    public static string NormaliseTool(string value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            "merge" or "merge_characters" or "dedupe" or "deduplicate" => "merge_characters",
            "update_character" or "update" or "edit" or "update_sheet" => "update_character",
            "sweep" or "sweep_characters" or "update_cast" or "update_all" => "sweep_characters",
            _ => value?.Trim() ?? ""
        };

    public static IReadOnlyList<CharacterCastAction> Parse(JsonElement root)
    {
        // A reply with no "castActions" key, or with a non-array value there, yields an empty list
        // rather than an error.
        if (!root.TryGetProperty("castActions", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return [];

        var list = new List<CharacterCastAction>();
        foreach (var item in arr.EnumerateArray())
        {
            // The count is checked before parsing, so rejected elements do not use up the cap:
            // with six elements where the second is invalid, the first, third, fourth and fifth
            // are kept.
            if (list.Count >= MaxPerReply)
                break;
            var a = FromElement(item);
            if (a is not null)
                list.Add(a);
        }
        return list;
    }

    public static IReadOnlyList<CharacterCastAction> FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return [];
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Unlike Parse, the root itself must be the array; an object root yields an empty
            // list.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return [];
            var list = new List<CharacterCastAction>();
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                var a = FromElement(item);
                if (a is not null)
                    list.Add(a);
            }
            return list;
        }
        catch (JsonException)
        {
            // Malformed JSON text gives an empty list instead of throwing, the same result as
            // blank input.
            return [];
        }
    }

    public static string ToJson(IEnumerable<CharacterCastAction> actions) =>
        JsonSerializer.Serialize(actions.Select(ToWire), AiStream.Json);

    /// <summary>
    /// A non-blank Summary wins for every tool, so the sweep branch below only ever sees a blank
    /// Summary and returns its fixed sentence.
    /// </summary>
    public static string Label(CharacterCastAction action)
    {
        if (!string.IsNullOrWhiteSpace(action.Summary))
            return action.Summary!;
        return action.Tool switch
        {
            "merge_characters" => MergeLabel(action),
            "update_character" => string.IsNullOrWhiteSpace(action.Title)
                ? "Update the sheet"
                : $"Update {action.Title}",
            "sweep_characters" => string.IsNullOrWhiteSpace(action.Summary)
                ? "That is on Tasks. Nothing is written until you accept the result."
                : action.Summary!,
            _ => "Characters chat"
        };
    }

    /// <summary>
    /// Null input gives false, and the status match is exact, so only the string "applied" counts.
    /// </summary>
    public static bool AppliedAny(IEnumerable<CharacterCastAction>? actions) =>
        actions is not null && actions.Any(a => a.Status == "applied");

    /// <summary>
    /// With KeeperTitle "Ana" and SourceTitles ["Anna", "A."] this gives "Merge Anna, A. into Ana";
    /// with neither set it gives "Merge duplicate sheets into the sheet".
    /// </summary>
    private static string MergeLabel(CharacterCastAction action)
    {
        var keeper = action.KeeperTitle ?? "the sheet";
        var from = action.SourceTitles is { Count: > 0 }
            ? string.Join(", ", action.SourceTitles)
            : "duplicate sheets";
        return $"Merge {from} into {keeper}";
    }

    private static CharacterCastAction? FromElement(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object)
            return null;
        // "name" serves as the tool key only when no string "tool" key is present.
        var toolRaw = ReadString(item, "tool") ?? ReadString(item, "name");
        var tool = NormaliseTool(toolRaw);
        if (!IsCastTool(tool))
            return null;

        // Each fallback chain takes the first key whose value is a JSON string, so {"keeperTitle":
        // 5, "keep": "Ana"} yields "Ana".
        var keeperTitle = TextLimit.Truncate(
            ReadString(item, "keeperTitle") ?? ReadString(item, "keep") ?? ReadString(item, "into"), 200)?.Trim();
        var title = TextLimit.Truncate(
            ReadString(item, "title") ?? (ReadString(item, "tool") is null ? null : ReadString(item, "name")), 200)?.Trim();
        var role = TextLimit.Truncate(ReadString(item, "role"), 200)?.Trim();
        // Aliases stay a single string, unlike sourceTitles, which are split into a list.
        var aliases = TextLimit.Truncate(ReadString(item, "aliases") ?? ReadString(item, "alias"), BibleProfileRules.AliasesMaxChars)?.Trim();
        var voice = TextLimit.Truncate(
            ReadString(item, "voiceNotes") ?? ReadString(item, "voice_notes") ?? ReadString(item, "voice"),
            VoiceMaxChars)?.Trim();
        var body = TextLimit.Truncate(
            ReadString(item, "body") ?? ReadString(item, "sheet") ?? ReadString(item, "bodyMarkdown"), BodyMaxChars)?.Trim();
        var bodyAppend = TextLimit.Truncate(
            ReadString(item, "bodyAppend") ?? ReadString(item, "append") ?? ReadString(item, "addToSheet"),
            BodyAppendMaxChars)?.Trim();
        var gender = TextLimit.Truncate(ReadString(item, "gender"), BibleProfileRules.FieldMaxChars)?.Trim();
        var age = TextLimit.Truncate(ReadString(item, "age"), BibleProfileRules.FieldMaxChars)?.Trim();
        var origin = TextLimit.Truncate(ReadString(item, "origin"), BibleProfileRules.FieldMaxChars)?.Trim();
        var lives = TextLimit.Truncate(
            ReadString(item, "lives") ?? ReadString(item, "currentBase"), BibleProfileRules.FieldMaxChars)?.Trim();
        var appearance = TextLimit.Truncate(ReadString(item, "appearance"), CharacterProfileRules.SectionMaxChars)?.Trim();
        var background = TextLimit.Truncate(ReadString(item, "background"), CharacterProfileRules.SectionMaxChars)?.Trim();
        var personality = TextLimit.Truncate(ReadString(item, "personality"), CharacterProfileRules.SectionMaxChars)?.Trim();
        var skills = TextLimit.Truncate(ReadString(item, "skills"), CharacterProfileRules.SectionMaxChars)?.Trim();
        var flaws = TextLimit.Truncate(
            ReadString(item, "flaws") ?? ReadString(item, "conflicts"), CharacterProfileRules.SectionMaxChars)?.Trim();
        var keeperId = ReadGuid(item, "keeperId") ?? ReadGuid(item, "keepId");
        var entryId = ReadGuid(item, "entryId") ?? ReadGuid(item, "characterId") ?? ReadGuid(item, "id");
        // ReadGuidList returns null for an array with no usable ids, which lets "fromIds" be
        // tried.
        var sourceIds = ReadGuidList(item, "sourceIds") ?? ReadGuidList(item, "fromIds");
        var sourceTitles = ReadStringList(item, "sourceTitles") ?? ReadStringList(item, "from") ?? ReadStringList(item, "sources");

        // A merge needs at least one of keeperId, a keeper title, source ids or source titles.
        // These checks see the truncated, trimmed values.
        if (tool == "merge_characters")
        {
            if (!keeperId.HasValue && string.IsNullOrWhiteSpace(keeperTitle)
                && (sourceIds is null || sourceIds.Count == 0)
                && (sourceTitles is null || sourceTitles.Count == 0))
                return null;
        }
        else if (tool == "update_character")
        {
            // An update needs an entry id or at least one non-blank field. Summary and instruction
            // are read after this check and do not count toward it.
            if (!entryId.HasValue
                && string.IsNullOrWhiteSpace(title)
                && string.IsNullOrWhiteSpace(role)
                && string.IsNullOrWhiteSpace(aliases)
                && string.IsNullOrWhiteSpace(voice)
                && string.IsNullOrWhiteSpace(body)
                && string.IsNullOrWhiteSpace(bodyAppend)
                && string.IsNullOrWhiteSpace(gender)
                && string.IsNullOrWhiteSpace(age)
                && string.IsNullOrWhiteSpace(origin)
                && string.IsNullOrWhiteSpace(lives)
                && string.IsNullOrWhiteSpace(appearance)
                && string.IsNullOrWhiteSpace(background)
                && string.IsNullOrWhiteSpace(personality)
                && string.IsNullOrWhiteSpace(skills)
                && string.IsNullOrWhiteSpace(flaws))
                return null;
        }

        // Instruction and titles are read for every tool, although only the sweep branch tests
        // them here.
        var instruction = TextLimit.Truncate(
            ReadString(item, "instruction") ?? ReadString(item, "ask") ?? ReadString(item, "brief"), 1_000)?.Trim();
        var titles = ReadStringList(item, "titles") ?? ReadStringList(item, "characters");

        // A sweep names its targets through an instruction, "titles"/"characters" or the
        // source-title keys; with none of these it gets a default instruction instead of being
        // dropped.
        if (tool == "sweep_characters")
        {
            // Allow a bare { "tool": "sweep_characters" } as "update everything".
            if (string.IsNullOrWhiteSpace(instruction)
                && (titles is null || titles.Count == 0)
                && (sourceTitles is null || sourceTitles.Count == 0))
                instruction = "Update the sheets that need it.";
        }

        // The check is case-sensitive, so "Applied" or any unknown status falls back to "pending".
        var status = ReadString(item, "status") ?? "pending";
        if (status is not ("pending" or "applied" or "failed"))
            status = "pending";

        // Blank strings and empty lists become null. Titles falls back to sourceTitles. Summary is
        // passed exactly as read, without truncation or trimming.
        return new CharacterCastAction(
            tool,
            status,
            keeperId,
            string.IsNullOrWhiteSpace(keeperTitle) ? null : keeperTitle,
            sourceIds is { Count: > 0 } ? sourceIds : null,
            sourceTitles is { Count: > 0 } ? sourceTitles : null,
            entryId,
            string.IsNullOrWhiteSpace(title) ? null : title,
            string.IsNullOrWhiteSpace(role) ? null : role,
            string.IsNullOrWhiteSpace(aliases) ? null : aliases,
            string.IsNullOrWhiteSpace(voice) ? null : voice,
            string.IsNullOrWhiteSpace(body) ? null : body,
            string.IsNullOrWhiteSpace(bodyAppend) ? null : bodyAppend,
            string.IsNullOrWhiteSpace(gender) ? null : gender,
            string.IsNullOrWhiteSpace(age) ? null : age,
            string.IsNullOrWhiteSpace(origin) ? null : origin,
            string.IsNullOrWhiteSpace(lives) ? null : lives,
            string.IsNullOrWhiteSpace(appearance) ? null : appearance,
            string.IsNullOrWhiteSpace(background) ? null : background,
            string.IsNullOrWhiteSpace(personality) ? null : personality,
            string.IsNullOrWhiteSpace(skills) ? null : skills,
            string.IsNullOrWhiteSpace(flaws) ? null : flaws,
            ReadString(item, "summary"),
            string.IsNullOrWhiteSpace(instruction) ? null : instruction,
            titles is { Count: > 0 } ? titles : sourceTitles,
            ReadGuid(item, "taskId"));
    }

    /// <summary>
    /// Returns null both when the key is absent and when its value is not a JSON string (numbers,
    /// booleans, null).
    /// </summary>
    private static string? ReadString(JsonElement item, string name) =>
        item.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    /// <summary>
    /// Strings are parsed with Guid.TryParse, and JSON null gives null. Any other kind reaches
    /// TryGetGuid, which throws InvalidOperationException for non-string values; that exception is
    /// caught, so a number such as 42 also yields null.
    /// </summary>
    private static Guid? ReadGuid(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var el))
            return null;
        if (el.ValueKind == JsonValueKind.String && Guid.TryParse(el.GetString(), out var g))
            return g;
        if (el.ValueKind == JsonValueKind.Null)
            return null;
        try
        {
            if (el.TryGetGuid(out var raw))
                return raw;
        }
        catch (InvalidOperationException)
        {
            /* fall through to null */
        }

        return null;
    }

    /// <summary>
    /// A missing key, a non-array value, or entries that are not parseable strings all leave the
    /// list empty. The empty list is returned as null so that the caller's ?? moves on to the next
    /// key.
    /// </summary>
    private static IReadOnlyList<Guid>? ReadGuidList(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Array)
            return null;
        var list = new List<Guid>();
        foreach (var entry in el.EnumerateArray())
        {
            if (entry.ValueKind == JsonValueKind.String && Guid.TryParse(entry.GetString(), out var g))
                list.Add(g);
            else if (entry.ValueKind == JsonValueKind.String && entry.TryGetGuid(out var raw))
                list.Add(raw);
        }
        return list.Count == 0 ? null : list;
    }

    /// <summary>
    /// A single string is split on commas, semicolons and newlines, and each piece is trimmed with
    /// empties dropped: "Ana; Bo,\nCy" gives ["Ana", "Bo", "Cy"]. These pieces skip the
    /// 200-character truncation that array entries get.
    /// </summary>
    private static IReadOnlyList<string>? ReadStringList(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var el))
            return null;
        if (el.ValueKind == JsonValueKind.String)
        {
            var parts = el.GetString()?.Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        ?? [];
            return parts.Length == 0 ? null : parts;
        }
        if (el.ValueKind != JsonValueKind.Array)
            return null;
        var list = new List<string>();
        foreach (var entry in el.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.String)
                continue;
            // Array entries are truncated to 200 characters and then trimmed; blank or non-string
            // entries are skipped.
            var s = TextLimit.Truncate(entry.GetString(), 200)?.Trim();
            if (!string.IsNullOrWhiteSpace(s))
                list.Add(s);
        }
        return list.Count == 0 ? null : list;
    }

    /// <summary>
    /// The anonymous object fixes the lower camel-case property names, and each matches the first
    /// key FromElement tries for its field (for example "voiceNotes" and "keeperTitle").
    /// </summary>
    private static object ToWire(CharacterCastAction action) => new
    {
        tool = action.Tool,
        status = action.Status,
        keeperId = action.KeeperId,
        keeperTitle = action.KeeperTitle,
        sourceIds = action.SourceIds,
        sourceTitles = action.SourceTitles,
        entryId = action.EntryId,
        title = action.Title,
        role = action.Role,
        aliases = action.Aliases,
        voiceNotes = action.VoiceNotes,
        body = action.Body,
        bodyAppend = action.BodyAppend,
        gender = action.Gender,
        age = action.Age,
        origin = action.Origin,
        lives = action.Lives,
        appearance = action.Appearance,
        background = action.Background,
        personality = action.Personality,
        skills = action.Skills,
        flaws = action.Flaws,
        summary = action.Summary,
        instruction = action.Instruction,
        titles = action.Titles,
        taskId = action.TaskId,
    };
}

/// <summary>
/// Holds one character-sheet edit. Compared with CharacterCastAction it has no ids, merge sources
/// or sweep fields, and it adds a Prompt. Only Tool is required, and Status defaults to "pending".
/// </summary>
public sealed record CharacterDeskAction(
    string Tool,
    string Status = "pending",
    string? Title = null,
    string? Role = null,
    string? Aliases = null,
    string? VoiceNotes = null,
    string? Body = null,
    string? BodyAppend = null,
    string? Prompt = null,
    string? Summary = null,
    string? Gender = null,
    string? Age = null,
    string? Origin = null,
    string? Lives = null,
    string? Appearance = null,
    string? Background = null,
    string? Personality = null,
    string? Skills = null,
    string? Flaws = null);
