/*
 * Reads structured plot moves out of Talk assistant JSON and writes them back out. Parse takes the
 * "plotActions" array of a reply object, and FromJson takes a bare stored array. Both hand each
 * item to FromElement, which maps tool aliases to four canonical names, drops items it cannot use
 * and coerces status. ToJson writes a fixed field set, and Label gives the text shown for one
 * action.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Belretor.Domain;

/// <summary>
/// Structured plot moves in Talk assistant replies.
/// </summary>
public sealed record PlotTalkAction(
    string Tool,
    string Status = "pending",
    Guid? ThreadId = null,
    string? ThreadTitle = null,
    Guid? CardId = null,
    string? Title = null,
    string? Body = null,
    Guid? BookId = null,
    string? BookTitle = null,
    Guid? ChapterId = null,
    string? ChapterTitle = null,
    string? Summary = null);

public static class PlotTalkActionRules
{
    /// <summary>Cap on actions read per reply.</summary>
    public const int MaxPerReply = 8;

    public static bool IsTalkTool(string tool) => tool is
        "list_plot" or "create_plot_thread" or "create_plot_card" or "update_plot_card";

    /// <summary>
    /// Input is trimmed and lowercased before matching, so " Add_Beat " becomes "create_plot_card".
    /// An unmatched value comes back trimmed but with its case kept, and null becomes "".
    /// IsTalkTool then rejects either of those.
    /// </summary>
    public static string NormaliseTool(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "list" or "list_plot" or "list_plot_grid" => "list_plot",
        "create_plot_thread" or "add_plot_line" or "add_thread" => "create_plot_thread",
        "add_plot_card" or "create_plot_card" or "add_beat" or "create_beat" => "create_plot_card",
        "edit_beat" or "update_plot_card" or "update_beat" => "update_plot_card",
        _ => value?.Trim() ?? "",
    };

    public static IReadOnlyList<PlotTalkAction> Parse(JsonElement root)
    {
        if (!root.TryGetProperty("plotActions", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return Array.Empty<PlotTalkAction>();

        var list = new List<PlotTalkAction>();
        foreach (var item in arr.EnumerateArray())
        {
            // The cap counts only accepted actions, so non-object or rejected items do not use up
            // any of the eight slots.
            if (list.Count >= MaxPerReply) break;
            if (item.ValueKind != JsonValueKind.Object) continue;
            var action = FromElement(item);
            if (action is not null) list.Add(action);
        }

        return list;
    }

    public static IReadOnlyList<PlotTalkAction> FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<PlotTalkAction>();
        // Malformed JSON gives an empty list instead of throwing. Unlike Parse, this path applies
        // no MaxPerReply cap.
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return Array.Empty<PlotTalkAction>();
            var list = new List<PlotTalkAction>();
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                var a = FromElement(item);
                if (a is not null) list.Add(a);
            }

            return list;
        }
        catch (JsonException)
        {
            return Array.Empty<PlotTalkAction>();
        }
    }

    public static string ToJson(IEnumerable<PlotTalkAction> actions) =>
        JsonSerializer.Serialize(actions.Select(ToWire), AiStream.Json);

    public static string Label(PlotTalkAction action)
    {
        // A non-blank Summary overrides the generated text. Without one, a create_plot_card with
        // no Title reads "Added beat: beat", and an unknown tool returns the title, or "beat" if
        // there is none.
        if (!string.IsNullOrWhiteSpace(action.Summary)) return action.Summary!;
        var who = string.IsNullOrWhiteSpace(action.Title) ? "beat" : action.Title;
        return action.Tool switch
        {
            "create_plot_thread" => "Added plot line: " + who,
            "create_plot_card" => "Added beat: " + who,
            "update_plot_card" => "Updated " + who,
            "list_plot" => "Look at the plot board",
            _ => who!,
        };
    }

    private static PlotTalkAction? FromElement(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object) return null;
        // "tool" is preferred, with "name" as the fallback key.
        var tool = NormaliseTool(ReadString(item, "tool") ?? ReadString(item, "name"));
        if (!IsTalkTool(tool)) return null;

        // Title and each of the title-like fields below use a limit of 80, and body uses 2000. The
        // result is trimmed after truncation.
        var title = TextLimit.Truncate(ReadString(item, "title"), 80).Trim();
        var body = TextLimit.Truncate(ReadString(item, "body"), 2000).Trim();
        // The first of these four keys that holds a string wins, even if that string is blank.
        var threadTitle = TextLimit.Truncate(
            ReadString(item, "plotThread")
            ?? ReadString(item, "plotThreadTitle")
            ?? ReadString(item, "threadTitle")
            ?? ReadString(item, "thread"), 80).Trim();

        // Only the two create tools need a title. update_plot_card and list_plot are kept without
        // one.
        if ((tool == "create_plot_thread" || tool == "create_plot_card") && string.IsNullOrWhiteSpace(title))
            return null;

        var status = ReadString(item, "status") ?? "pending";
        // Any other value becomes pending, including a missing or differently cased one.
        if (status != "applied" && status != "failed") status = "pending";

        return new PlotTalkAction(
            tool,
            status,
            ReadGuid(item, "threadId") ?? ReadGuid(item, "plotThreadId"),
            string.IsNullOrWhiteSpace(threadTitle) ? null : threadTitle,
            ReadGuid(item, "cardId") ?? ReadGuid(item, "id"),
            string.IsNullOrWhiteSpace(title) ? null : title,
            string.IsNullOrWhiteSpace(body) ? null : body,
            ReadGuid(item, "bookId"),
            EmptyToNull(TextLimit.Truncate(ReadString(item, "bookTitle") ?? ReadString(item, "book"), 80).Trim()),
            ReadGuid(item, "chapterId"),
            EmptyToNull(TextLimit.Truncate(ReadString(item, "chapterTitle") ?? ReadString(item, "chapter"), 80).Trim()),
            ReadString(item, "summary"));
    }

    private static string? EmptyToNull(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    private static string? ReadString(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String) return null;
        return el.GetString();
    }

    /// <summary>
    /// Only a string that parses as a GUID counts. Numbers, malformed strings and Guid.Empty all
    /// read as absent.
    /// </summary>
    private static Guid? ReadGuid(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var el)) return null;
        if (el.ValueKind == JsonValueKind.String
            && Guid.TryParse(el.GetString(), out var g)
            && g != Guid.Empty)
            return g;
        return null;
    }

    /// <summary>
    /// These field names match keys that FromElement reads, so JSON written by ToJson can be read
    /// back by FromJson.
    /// </summary>
    private static object ToWire(PlotTalkAction a) => new
    {
        tool = a.Tool,
        status = a.Status,
        threadId = a.ThreadId,
        threadTitle = a.ThreadTitle,
        cardId = a.CardId,
        title = a.Title,
        body = a.Body,
        bookId = a.BookId,
        bookTitle = a.BookTitle,
        chapterId = a.ChapterId,
        chapterTitle = a.ChapterTitle,
        summary = a.Summary,
    };
}
