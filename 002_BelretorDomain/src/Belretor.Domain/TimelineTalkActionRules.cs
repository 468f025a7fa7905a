/*
 * Turns the timelineActions array of a parsed Timeline Talk reply into TimelineTalkAction records.
 * Parse walks the array and FromElement keeps only objects that name one of three tools. Small
 * readers pull typed values and treat a field of the wrong JSON kind as absent instead of
 * throwing. Text fields are capped and trimmed, and a blank one becomes null.
 */
using System.Text.Json;

namespace Belretor.Domain;

/// <summary>Reads the timelineActions of a Timeline Talk reply (see <see cref="TimelineTalkPrompt"/>).</summary>
public static class TimelineTalkActionRules
{
    /// <summary>Cap on actions read per reply.</summary>
    public const int MaxPerReply = 6;

    public static IReadOnlyList<TimelineTalkAction> Parse(JsonElement root)
    {
        // A reply with no timelineActions property, or one that is not an array, gives an empty
        // list rather than an error.
        if (!root.TryGetProperty("timelineActions", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return Array.Empty<TimelineTalkAction>();

        var list = new List<TimelineTalkAction>();
        foreach (var item in arr.EnumerateArray())
        {
            // The cap counts kept actions, not array entries. With two invalid entries followed by
            // seven valid ones, the first six valid ones are kept.
            if (list.Count >= MaxPerReply) break;
            var action = FromElement(item);
            if (action is not null) list.Add(action);
        }

        return list;
    }

    private static TimelineTalkAction? FromElement(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object) return null;
        // "tool" wins over "name". The value is trimmed and lower-cased, so "
        // Create_Timeline_Event" is accepted.
        var tool = (ReadString(item, "tool") ?? ReadString(item, "name"))?.Trim().ToLowerInvariant();
        if (tool is not ("create_timeline_event" or "update_timeline_event" or "list_timeline")) return null;

        var title = Text(ReadString(item, "title"), 200);
        // Only creation needs a title; updates and list_timeline may omit it.
        if (tool == "create_timeline_event" && title is null) return null;

        // Null means the property was absent, as opposed to an empty list. Non-string entries are
        // skipped, and names that are blank after trimming are dropped.
        var characters = item.TryGetProperty("characters", out var names) && names.ValueKind == JsonValueKind.Array
            ? names.EnumerateArray().Where(n => n.ValueKind == JsonValueKind.String)
                .Select(n => Text(n.GetString(), 200)).OfType<string>().ToList()
            : null;

        // Each field with two spellings prefers the longer one. Summary is passed through without
        // trimming or a length cap.
        return new TimelineTalkAction(
            tool,
            EventId: ReadGuid(item, "eventId") ?? ReadGuid(item, "id"),
            Title: title,
            Body: Text(ReadString(item, "body"), 4000),
            WhenLabel: Text(ReadString(item, "whenLabel"), 200),
            StoryStart: ReadDate(item, "storyStart"),
            StoryEnd: ReadDate(item, "storyEnd"),
            BookId: ReadGuid(item, "bookId"),
            BookTitle: Text(ReadString(item, "bookTitle") ?? ReadString(item, "book"), 200),
            ChapterId: ReadGuid(item, "chapterId"),
            ChapterTitle: Text(ReadString(item, "chapterTitle") ?? ReadString(item, "chapter"), 200),
            PlotThreadTitle: Text(ReadString(item, "plotThreadTitle") ?? ReadString(item, "plotThread"), 200),
            PlaceTitle: Text(ReadString(item, "placeTitle") ?? ReadString(item, "place"), 200),
            TrackTitle: Text(ReadString(item, "trackTitle"), 200),
            Characters: characters,
            Summary: ReadString(item, "summary"));
    }

    private static StoryDate? ReadDate(JsonElement item, string name)
    {
        // A date needs an object whose year is a number that fits in an int. Month and day are
        // optional.
        if (!item.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Object
            || !el.TryGetProperty("year", out var year) || year.ValueKind != JsonValueKind.Number || !year.TryGetInt32(out var y))
            return null;
        return new StoryDate(y, ReadInt(el, "month"), ReadInt(el, "day"));
    }

    private static int? ReadInt(JsonElement item, string name) =>
        item.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var v) ? v : null;

    private static string? Text(string? value, int max)
    {
        var text = TextLimit.Truncate(value, max).Trim();
        return text.Length == 0 ? null : text;
    }

    private static string? ReadString(JsonElement item, string name) =>
        item.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    /// <summary>
    /// An empty Guid counts as no id at all.
    /// </summary>
    private static Guid? ReadGuid(JsonElement item, string name) =>
        Guid.TryParse(ReadString(item, name), out var g) && g != Guid.Empty ? g : null;
}
