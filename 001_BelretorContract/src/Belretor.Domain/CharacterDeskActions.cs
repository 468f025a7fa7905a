/*
 * Turns a model reply's JSON into a bounded list of character-sheet tool actions and writes stored
 * actions back out. Parse reads the "characterActions" array of a reply, and FromJson reads a bare
 * stored array. Both pass each item through FromElement, which normalises the tool name, accepts
 * alias keys, truncates and trims each field, drops empty updates and coerces the status. Label,
 * WritesSheet and AppliedAny then read the summary, tool and status of the parsed actions.
 */
using System.Text.Json;

namespace Belretor.Domain;

/// <summary>Tool rules for character presences (chat).</summary>
public static class CharacterDeskActionRules
{
    /// <summary>
    /// Only Parse applies this cap; FromJson keeps every valid stored item however many there are.
    /// </summary>
    public const int MaxPerReply = 4;
    /// <summary>
    /// Length limits for the replacement body, the appended text and the voice notes. FromElement
    /// truncates longer text to these limits rather than rejecting it.
    /// </summary>
    public const int BodyMaxChars = 20_000;
    public const int BodyAppendMaxChars = 4_000;
    public const int VoiceMaxChars = 2_000;

    /// <summary>
    /// Only these two canonical names pass, and FromElement drops any item whose normalised tool is
    /// anything else.
    /// </summary>
    public static bool IsSheetTool(string tool)
        => tool is "update_character" or "imagine_character";

    /// <summary>
    /// Known aliases are matched case-insensitively after trimming, so " Portrait " becomes
    /// "imagine_character". Any other value comes back trimmed with its original case, and null
    /// becomes an empty string, so IsSheetTool rejects both.
    /// </summary>
    public static string NormaliseTool(string? value)
    {
        return value?.Trim().ToLowerInvariant() switch
        {
            "update" or "edit" or "update_character" or "update_sheet"
                => "update_character",
            "imagine" or "imagine_character" or "generate_portrait" or "portrait"
                => "imagine_character",
            _ => value?.Trim() ?? ""
        };
    }

    /// <summary>
    /// Expects root to be a JSON object; a missing property or a non-array value gives an empty
    /// list. Rejected items do not count toward MaxPerReply. For example, six items whose first two
    /// are invalid yield items three to six.
    /// </summary>
    public static IReadOnlyList<CharacterDeskAction> Parse(JsonElement root)
    {
        if (!root.TryGetProperty("characterActions", out var actions) ||
            actions.ValueKind != JsonValueKind.Array)
            return [];

        var parsed = new List<CharacterDeskAction>();
        foreach (var item in actions.EnumerateArray())
        {
            if (parsed.Count >= MaxPerReply) break;
            var action = FromElement(item);
            if (action is not null) parsed.Add(action);
        }

        return parsed;
    }

    /// <summary>
    /// Reads a stored array such as ToJson output. Null, blank or malformed JSON, or a non-array
    /// root, all give an empty list.
    /// </summary>
    public static IReadOnlyList<CharacterDeskAction> FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Array) return [];
            var parsed = new List<CharacterDeskAction>();
            foreach (var item in document.RootElement.EnumerateArray())
            {
                var action = FromElement(item);
                if (action is not null) parsed.Add(action);
            }

            return parsed;
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Projects each action to an anonymous object whose property names are the first key
    /// FromElement tries for each field, and serialises it with the shared AiStream.Json options.
    /// </summary>
    public static string ToJson(IEnumerable<CharacterDeskAction> actions)
        => JsonSerializer.Serialize(
            actions.Select(a => new
            {
                tool = a.Tool,
                status = a.Status,
                title = a.Title,
                role = a.Role,
                aliases = a.Aliases,
                voiceNotes = a.VoiceNotes,
                body = a.Body,
                bodyAppend = a.BodyAppend,
                prompt = a.Prompt,
                summary = a.Summary,
                gender = a.Gender,
                age = a.Age,
                origin = a.Origin,
                lives = a.Lives,
                appearance = a.Appearance,
                background = a.Background,
                personality = a.Personality,
                skills = a.Skills,
                flaws = a.Flaws
            }),
            AiStream.Json);

    /// <summary>
    /// A non-blank summary wins over generated text. Otherwise the label comes from the tool, so an
    /// update titled "Captain" gives "Update Captain".
    /// </summary>
    public static string Label(CharacterDeskAction action)
    {
        if (!string.IsNullOrWhiteSpace(action.Summary)) return action.Summary!;
        return action.Tool switch
        {
            "update_character" when !string.IsNullOrWhiteSpace(action.Title) =>
                $"Update {action.Title}",
            "update_character" => "Update the sheet",
            "imagine_character" => "Imagine a portrait",
            _ => "Character chat",
        };
    }

    /// <summary>
    /// True only for an update that has been applied; applied portrait requests and pending or
    /// failed updates do not count.
    /// </summary>
    public static bool WritesSheet(CharacterDeskAction action)
        => action.Status == "applied" && action.Tool == "update_character";

    /// <summary>
    /// Null or empty input gives false.
    /// </summary>
    public static bool AppliedAny(IEnumerable<CharacterDeskAction>? actions)
        => actions is not null && actions.Any(a => a.Status == "applied");

    /// <summary>
    /// Returns null for a non-object item, for an unknown tool, or for an update with no content.
    /// </summary>
    private static CharacterDeskAction? FromElement(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object) return null;

        // The tool may arrive under "tool" or, failing that, under "name".
        var tool = NormaliseTool(ReadString(item, "tool") ?? ReadString(item, "name"));
        if (!IsSheetTool(tool)) return null;

        // When "tool" is present, "name" can hold the character's name and serves as the title
        // fallback. When the tool itself came from "name", that value is not reused as the title.
        var title = TextLimit.Truncate(
            ReadString(item, "title") ?? (ReadString(item, "tool") is null ? null : ReadString(item, "name")),
            200).Trim();
        var role = TextLimit.Truncate(ReadString(item, "role"), 200).Trim();
        // Each field tries its alias keys in order and takes the first one that holds a string.
        var aliases = TextLimit.Truncate(
            ReadString(item, "aliases") ?? ReadString(item, "alias"),
            BibleProfileRules.AliasesMaxChars).Trim();
        var voice = TextLimit.Truncate(
            ReadString(item, "voiceNotes") ?? ReadString(item, "voice_notes") ??
            ReadString(item, "voice"), VoiceMaxChars).Trim();
        var body = TextLimit.Truncate(
            ReadString(item, "body") ?? ReadString(item, "sheet") ??
            ReadString(item, "bodyMarkdown"), BodyMaxChars).Trim();
        var bodyAppend = TextLimit.Truncate(
            ReadString(item, "bodyAppend") ?? ReadString(item, "append") ??
            ReadString(item, "addToSheet"), BodyAppendMaxChars).Trim();
        // The prompt is left out of the emptiness check below. An update carrying only a prompt is
        // therefore dropped, while an imagine request is kept even with every field blank.
        var prompt = TextLimit.Truncate(
            ReadString(item, "prompt") ?? ReadString(item, "imaginePrompt"),
            PromptLimits.ImaginePromptMaxChars).Trim();

        var gender = TextLimit.Truncate(ReadString(item, "gender"), BibleProfileRules.FieldMaxChars).Trim();
        var age = TextLimit.Truncate(ReadString(item, "age"), BibleProfileRules.FieldMaxChars).Trim();
        var origin = TextLimit.Truncate(ReadString(item, "origin"), BibleProfileRules.FieldMaxChars).Trim();
        var lives = TextLimit.Truncate(
            ReadString(item, "lives") ?? ReadString(item, "currentBase"),
            BibleProfileRules.FieldMaxChars).Trim();
        var appearance = TextLimit.Truncate(ReadString(item, "appearance"), CharacterProfileRules.SectionMaxChars).Trim();
        var background = TextLimit.Truncate(ReadString(item, "background"), CharacterProfileRules.SectionMaxChars).Trim();
        var personality = TextLimit.Truncate(ReadString(item, "personality"), CharacterProfileRules.SectionMaxChars).Trim();
        var skills = TextLimit.Truncate(ReadString(item, "skills"), CharacterProfileRules.SectionMaxChars).Trim();
        var flaws = TextLimit.Truncate(
            ReadString(item, "flaws") ?? ReadString(item, "conflicts"),
            CharacterProfileRules.SectionMaxChars).Trim();

        if (tool == "update_character" &&
            string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(role) &&
            string.IsNullOrWhiteSpace(aliases) && string.IsNullOrWhiteSpace(voice) &&
            string.IsNullOrWhiteSpace(body) && string.IsNullOrWhiteSpace(bodyAppend) &&
            string.IsNullOrWhiteSpace(gender) && string.IsNullOrWhiteSpace(age) &&
            string.IsNullOrWhiteSpace(origin) && string.IsNullOrWhiteSpace(lives) &&
            string.IsNullOrWhiteSpace(appearance) && string.IsNullOrWhiteSpace(background) &&
            string.IsNullOrWhiteSpace(personality) && string.IsNullOrWhiteSpace(skills) &&
            string.IsNullOrWhiteSpace(flaws))
            return null;

        // Any other status, including a missing or non-string one, becomes "pending".
        var status = ReadString(item, "status") ?? "pending";
        if (status is not ("applied" or "failed")) status = "pending";

        // Blank fields are stored as null. The summary is passed through untrimmed and
        // untruncated, so it may be blank; Label checks for that.
        return new CharacterDeskAction(
            tool,
            status!,
            string.IsNullOrWhiteSpace(title) ? null : title,
            string.IsNullOrWhiteSpace(role) ? null : role,
            string.IsNullOrWhiteSpace(aliases) ? null : aliases,
            string.IsNullOrWhiteSpace(voice) ? null : voice,
            string.IsNullOrWhiteSpace(body) ? null : body,
            string.IsNullOrWhiteSpace(bodyAppend) ? null : bodyAppend,
            string.IsNullOrWhiteSpace(prompt) ? null : prompt,
            ReadString(item, "summary"),
            string.IsNullOrWhiteSpace(gender) ? null : gender,
            string.IsNullOrWhiteSpace(age) ? null : age,
            string.IsNullOrWhiteSpace(origin) ? null : origin,
            string.IsNullOrWhiteSpace(lives) ? null : lives,
            string.IsNullOrWhiteSpace(appearance) ? null : appearance,
            string.IsNullOrWhiteSpace(background) ? null : background,
            string.IsNullOrWhiteSpace(personality) ? null : personality,
            string.IsNullOrWhiteSpace(skills) ? null : skills,
            string.IsNullOrWhiteSpace(flaws) ? null : flaws);
    }

    /// <summary>
    /// Yields text only for a property that exists and is a JSON string. Numbers, objects and null
    /// read as absent, so an age given as 42 is dropped.
    /// </summary>
    private static string? ReadString(JsonElement item, string name)
        => item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
