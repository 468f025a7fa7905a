/*
 * Turns the board moves proposed in a quill reply into checked IdeaBoardAction records, stores
 * them as a JSON array and labels them for diff lines. Parse reads the reply's boardActions array
 * and FromJson reads a stored array. Both pass each element through FromElement, which normalises
 * the tool name, trims and caps the text fields, and drops any move it cannot use. ToJson writes
 * the records through ToWire under the same property names FromElement reads, so FromJson can read
 * a stored list back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Belretor.Domain;

/// <summary>
/// A board move the quill proposes, mirroring the tap actions on /ideas/:ideaId.
/// </summary>
public sealed record IdeaBoardAction(
    string Tool,
    string Status = "pending",
    Guid? CardId = null,
    string? Kind = null,
    string? Title = null,
    string? Body = null,
    string? Column = null,
    Guid? BookId = null,
    Guid? CharacterId = null,
    string? BookTitle = null,
    string? CharacterTitle = null,
    string? Summary = null);

public static class IdeaBoardActionRules
{
    /// <summary>
    /// Cap on the moves taken from one reply. Parse stops once it has this many, while FromJson
    /// applies no cap.
    /// </summary>
    public const int MaxPerReply = 6;

    /// <summary>
    /// Exact, case-sensitive match, so tool names should go through NormaliseTool first.
    /// </summary>
    public static bool IsBoardTool(string? tool)
        => tool is "list_idea_board" or "create_idea_card" or "update_idea_card" or "move_idea_card";

    /// <summary>
    /// Trims and lowercases before matching aliases, so " Add " becomes create_idea_card. An
    /// unknown name comes back trimmed but not lowercased, e.g. "Shuffle", and then fails
    /// IsBoardTool; null becomes an empty string.
    /// </summary>
    public static string NormaliseTool(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "list" or "list_idea_board" or "list_board" => "list_idea_board",
        "create" or "add" or "new" or "create_idea_card" or "add_card" => "create_idea_card",
        "edit" or "update" or "update_idea_card" => "update_idea_card",
        "move" or "column" or "move_idea_card" => "move_idea_card",
        _ => value?.Trim() ?? "",
    };

    public static IReadOnlyList<IdeaBoardAction> Parse(JsonElement root)
    {
        // A reply with no boardActions array, or with any other value under that name, yields no
        // moves rather than an error.
        if (!root.TryGetProperty("boardActions", out var list) || list.ValueKind != JsonValueKind.Array)
            return Array.Empty<IdeaBoardAction>();
        var actions = new List<IdeaBoardAction>();
        foreach (var item in list.EnumerateArray())
        {
            // Only accepted moves count, so rejected elements do not use up the six slots.
            if (actions.Count >= MaxPerReply) break;
            if (item.ValueKind != JsonValueKind.Object) continue;
            var action = FromElement(item);
            if (action is not null) actions.Add(action);
        }
        return actions;
    }

    public static IReadOnlyList<IdeaBoardAction> FromJson(string? json)
    {
        // Blank input, malformed JSON and a root that is not an array all give an empty list
        // instead of throwing.
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<IdeaBoardAction>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return Array.Empty<IdeaBoardAction>();
            var actions = new List<IdeaBoardAction>();
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                var action = FromElement(item);
                if (action is not null) actions.Add(action);
            }
            return actions;
        }
        catch (JsonException)
        {
            return Array.Empty<IdeaBoardAction>();
        }
    }

    public static string ToJson(IEnumerable<IdeaBoardAction> actions)
        => JsonSerializer.Serialize(actions.Select(ToWire), AiStream.Json);

    /// <summary>Short card label for board diff lines, e.g. “Add Moonlit notebook”.</summary>
    public static string Label(IdeaBoardAction action)
    {
        // A summary, when given, replaces the built label entirely.
        if (!string.IsNullOrWhiteSpace(action.Summary)) return action.Summary;
        var title = string.IsNullOrWhiteSpace(action.Title) ? "card" : action.Title;
        return action.Tool switch
        {
            "create_idea_card" => "Add " + title,
            "update_idea_card" => "Update " + title,
            "move_idea_card" => "Move " + title + " to " + IdeaBoardColumns.Label(action.Column),
            "list_idea_board" => "Look at the board",
            var _ => title,
        };
    }

    private static IdeaBoardAction? FromElement(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object) return null;
        // The tool is read from tool or, failing that, name. Anything that is not one of the four
        // board tools drops the whole element.
        var tool = NormaliseTool(ReadString(item, "tool") ?? ReadString(item, "name"));
        if (!IsBoardTool(tool)) return null;

        var title = TextLimit.Truncate(ReadString(item, "title"), 80).Trim();
        var body = TextLimit.Truncate(ReadString(item, "body"), IdeasRules.BodyMaxLength).Trim();
        var rawKind = ReadString(item, "kind");
        // An unknown kind rejects a create outright, but on the other tools the kind is only
        // cleared, so the move still goes through.
        if (!string.IsNullOrWhiteSpace(rawKind) && !IdeaCardKinds.IsValid(rawKind))
        {
            if (tool == "create_idea_card") return null;
            rawKind = null;
        }
        var kind = IdeaCardKinds.IsValid(rawKind) ? rawKind : null;
        // Column is read from column or boardColumn. A blank value becomes null and anything else
        // is capped at 80 characters.
        var rawColumn = (ReadString(item, "column") ?? ReadString(item, "boardColumn") ?? "").Trim();
        var column = string.IsNullOrWhiteSpace(rawColumn) ? null : TextLimit.Truncate(rawColumn, 80).Trim();
        // A create needs a non-blank title; the other tools may omit it.
        if (tool == "create_idea_card" && string.IsNullOrWhiteSpace(title)) return null;

        // Only applied and failed survive from the wire. Any other or missing status resets to
        // pending.
        var wireStatus = ReadString(item, "status") ?? "pending";
        var status = wireStatus is "applied" or "failed" ? wireStatus : "pending";
        return new IdeaBoardAction(
            tool,
            status,
            ReadGuid(item, "cardId") ?? ReadGuid(item, "id"),
            IdeaCardKinds.IsValid(kind) ? kind : null,
            string.IsNullOrWhiteSpace(title) ? null : title,
            string.IsNullOrWhiteSpace(body) ? null : body,
            column,
            ReadGuid(item, "bookId"),
            ReadGuid(item, "characterId"),
            TextLimit.Truncate(ReadString(item, "bookTitle") ?? ReadString(item, "book"), 80).Trim(),
            TextLimit.Truncate(ReadString(item, "characterTitle") ?? ReadString(item, "character"), 80).Trim(),
            ReadString(item, "summary"));
    }

    /// <summary>
    /// Non-string values such as numbers read as null, which lets the ?? fallbacks try the other
    /// property name.
    /// </summary>
    private static string? ReadString(JsonElement item, string name)
        => item.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString()
            : null;

    /// <summary>
    /// Accepts only string values that parse as a Guid, and a Guid.Empty result is also treated as
    /// absent.
    /// </summary>
    private static Guid? ReadGuid(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var e)) return null;
        return e.ValueKind == JsonValueKind.String && Guid.TryParse(e.GetString(), out var g)
            && g != Guid.Empty
            ? g
            : null;
    }

    /// <summary>
    /// Property names match the keys FromElement reads, so serialised actions can be parsed again.
    /// </summary>
    private static object ToWire(IdeaBoardAction action) => new
    {
        tool = action.Tool,
        status = action.Status,
        cardId = action.CardId,
        kind = action.Kind,
        title = action.Title,
        body = action.Body,
        column = action.Column,
        bookId = action.BookId,
        characterId = action.CharacterId,
        bookTitle = action.BookTitle,
        characterTitle = action.CharacterTitle,
        summary = action.Summary,
    };
}
