using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;

namespace Belretor.Domain;

/// <summary>A suggested Update or Add to the story bible, shown as a card in chat. The model <i>proposes</i>; the entry is only written once the user accepts the card.</summary>
public sealed record ChatFollowUp(string Kind, string EntryType, string Title, string Body, string Status = "pending", Guid? EntryId = null, string? WhenLabel = null, IReadOnlyList<string>? CharacterNames = null, string? PlaceTitle = null, string? PlotThreadTitle = null, Guid? ChapterId = null);

/// <summary>The cap, the length limits, and the shared interpretation rules for follow-up cards in chat.</summary>
public static class ChatFollowUpRules
{
    /// <summary>Cards per reply — enough to cover a character, a place and a world fact without turning prose into a filing cabinet.</summary>
    public const int MaxPerReply = 4;
    /// <summary>A card's free-text body, capped.</summary>
    public const int BodyMaxChars = 2000;
    /// <summary>
    /// This limit also caps the when label, the place title and the plot-thread title.
    /// </summary>
    public const int TitleMaxChars = 80;

    /// <summary>True for structured timeline cards, which have their own date, characters, place and plot-thread fields.</summary>
    public static bool IsTimeline(ChatFollowUp action) => ChatFollowUpTypes.IsTimeline(action.EntryType);
    public static bool IsMemory(ChatFollowUp action) => ChatFollowUpTypes.IsMemory(action.EntryType);

    /// <summary>The card's verb — the bible entry's type is what makes an "update" concrete, so the heading states it (Update character: …).</summary>
    public static string Label(ChatFollowUp action)
    {
        // An unknown type shows its raw value as the noun.
        var noun = action.EntryType switch
        {
            "character" => "character",
            "place" => "place",
            "lore" => "lore",
            "memory" => "memory",
            "timeline" => "timeline event",
            _ => action.EntryType,
        };
        // Only bible cards can read as Update. A timeline or memory card always reads as Add.
        return action.Kind == "update" && !IsTimeline(action) && !IsMemory(action) ? $"Update {noun}: {action.Title}" : $"Add {noun}: {action.Title}";
    }

    /// <summary>The accept button's verb — a timeline card becomes a timeline event, a memory card a memory, any other card a bible entry.</summary>
    public static string AcceptLabel(ChatFollowUp action) => IsTimeline(action) ? "Add to timeline" : IsMemory(action) ? "Add memory" : "Add to bible";

    /// <summary>Normalises the model's free-text type to a known entry type, or null to drop the card. Accepts the obvious synonyms a small model reaches for (person, location, hint, events…) rather than dropping a valid card on a word choice.</summary>
    public static string? NormaliseType(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "character" or "person" => "character",
        "place" or "location" => "place",
        "lore" or "world" => "lore",
        "memory" or "hints" or "memories" or "plot" or "beat" or "hint" => "memory",
        "timeline" or "events" or "event" => "timeline",
        _ => null,
    };

    /// <summary>Normalises the card's action. An <c>Update</c> with no resolvable bible entry is downgraded to a <c>Create</c> at accept time (<see cref="Resolve"/>); an unknown word becomes an Update only when a bible id was matched.</summary>
    public static string NormaliseKind(string? value, Guid? matchedId) => value?.Trim().ToLowerInvariant() switch
    {
        "update" or "append" or "merge" => "update",
        "create" or "add" or "new" => "create",
        _ => matchedId is { } id && id != Guid.Empty ? "update" : "create",
    };

    /// <summary>Reads follow-up actions from the <c>actions</c> array of a reply's root object, dropping any without a usable type, title or body.</summary>
    public static IReadOnlyList<ChatFollowUp> Parse(JsonElement root)
    {
        if (!root.TryGetProperty("actions", out var array) || array.ValueKind != JsonValueKind.Array) return [];
        var cards = new List<ChatFollowUp>();
        foreach (var item in array.EnumerateArray())
        {
            // The cap is checked before an item is read, so only kept cards count toward it. An
            // invalid item never uses up one of the four slots.
            if (cards.Count >= MaxPerReply) break;
            if (item.ValueKind != JsonValueKind.Object) continue;
            var card = FromElement(item);
            if (card is not null) cards.Add(card);
        }
        return cards;
    }

    /// <summary>Reads follow-up actions from a stored JSON blob, dropping anything that would no longer parse — a corrupt value degrades to none rather than throwing.</summary>
    public static IReadOnlyList<ChatFollowUp> FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A stored blob is a bare array, unlike a reply, which is an object holding "actions".
            // Any other root reads as no cards.
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return [];
            var cards = new List<ChatFollowUp>();
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                var card = FromElement(item);
                if (card is not null) cards.Add(card);
            }
            return cards;
        }
        catch (JsonException) { return []; }
    }

    /// <summary>Serialises cards to the <see cref="FromJson"/> shape, for persisting a message's card set. The camelCase names match what <see cref="FromJson"/> reads back.</summary>
    public static string ToJson(IEnumerable<ChatFollowUp> actions) =>
        JsonSerializer.Serialize(actions.Select(ToWire));

    /// <summary>Decides, at the confirm step, whether an Update really names a bible entry this book still holds: matches the title against existing entries (the editor's add-or-update rule, <see cref="BibleNameMatch.FindCollision"/>), and downgrades to a Create when none matches.</summary>
    public static ChatFollowUp Resolve(ChatFollowUp action, IReadOnlyList<TalkBibleEntry> bible)
    {
        // Timeline and memory cards never update an existing entry, so any id they carry is
        // cleared.
        if (IsTimeline(action) || IsMemory(action)) return action with { Kind = "create", EntryId = null };
        var collision = BibleNameMatch.FindCollision(bible.Select(BibleNameMatch.From), action.EntryType, action.Title);
        if (collision is null) return action with { Kind = "create", EntryId = null };
        // An empty collision id falls back to the card's own id. The stored title then replaces
        // the model's, so the update names the entry as the bible spells it.
        var id = collision.Id == Guid.Empty ? action.EntryId : collision.Id;
        return action with { Kind = "update", EntryId = id, Title = collision.Title };
    }

    /// <summary>Appends a reply's body to an existing entry rather than replacing it — an Update is prose merged into the page, never a destructive rewrite.</summary>
    public static string MergeBodies(string existingBody, string addition)
    {
        var added = addition.Trim();
        if (string.IsNullOrWhiteSpace(existingBody)) return added;
        // For example, existing "Tall." plus addition " Has a scar. " gives "Tall.\n\n---\n\nFrom
        // chat:\n\nHas a scar.". A whitespace-only existing body gives just the trimmed addition,
        // with no divider.
        return $"{existingBody.TrimEnd()}\n\n---\n\nFrom chat:\n\n{added}";
    }

    static ChatFollowUp? FromElement(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object) return null;
        // entryType wins over type when both are present.
        var type = NormaliseType(item.GetStr("entryType") ?? item.GetStr("type"));
        // The title is cut to the limit and then trimmed, so the kept title can be shorter than
        // the limit. A whitespace-only title drops the card.
        var title = TextLimit.Truncate(item.GetStr("title"), TitleMaxChars).Trim();
        var body = TextLimit.Truncate(item.GetStr("body"), BodyMaxChars).Trim();
        if (type is null || string.IsNullOrWhiteSpace(title)) return null;
        // A body is required only for bible types. Other cards may keep an empty body.
        if (ChatFollowUpTypes.IsBibleType(type) && string.IsNullOrWhiteSpace(body)) return null;
        Guid? id = null;
        if (item.TryGetProperty("entryId", out var idEl) && idEl.ValueKind == JsonValueKind.String && Guid.TryParse(idEl.GetString(), out var g) && g != Guid.Empty)
            id = g;
        var status = item.GetStr("status") ?? "pending";
        // Any status other than applied or dismissed is reset to pending, so an unknown word
        // cannot hide a card.
        if (status != "applied" && status != "dismissed") status = "pending";
        var whenLabel = TextLimit.Truncate(item.GetStr("whenLabel") ?? item.GetStr("when"), TitleMaxChars).Trim();
        var characters = item.GetStrList("characters") ?? item.GetStrList("people");
        var placeTitle = TextLimit.Truncate(item.GetStr("place") ?? item.GetStr("placeTitle"), TitleMaxChars).Trim();
        var plotThreadTitle = TextLimit.Truncate(item.GetStr("plotThread") ?? item.GetStr("plotThreadTitle"), TitleMaxChars).Trim();
        // Timeline cards always become a create, whatever kind the model wrote. Memory cards keep
        // their parsed kind here; Resolve forces them to a create.
        return new ChatFollowUp(ChatFollowUpTypes.IsTimeline(type) ? "create" : NormaliseKind(item.GetStr("kind"), id), type, title, body, status, id, whenLabel, characters, placeTitle, plotThreadTitle, item.GetGuid("chapterId"));
    }

    static string? GetStr(this JsonElement item, string name) => item.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
    /// <summary>
    /// An empty Guid is read as no id.
    /// </summary>
    static Guid? GetGuid(this JsonElement item, string name) => item.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String && Guid.TryParse(el.GetString(), out var g) && g != Guid.Empty ? g : null;
    static IReadOnlyList<string>? GetStrList(this JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var el)) return null;
        // A single string is taken as a one-item list. A list left with no names after trimming
        // becomes null, not empty.
        if (el.ValueKind == JsonValueKind.String) { var s = el.GetString(); return string.IsNullOrWhiteSpace(s) ? null : [s.Trim()]; }
        if (el.ValueKind != JsonValueKind.Array) return null;
        var list = new List<string>();
        foreach (var i in el.EnumerateArray())
            if (i.ValueKind == JsonValueKind.String) { var s = i.GetString()?.Trim(); if (!string.IsNullOrWhiteSpace(s)) list.Add(s); }
        return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// The property names here are the first names FromElement tries (entryType, place, plotThread,
    /// whenLabel), so a stored set reads back the same.
    /// </summary>
    static object ToWire(ChatFollowUp action) => new { kind = action.Kind, entryType = action.EntryType, title = action.Title, body = action.Body, status = action.Status, entryId = action.EntryId, whenLabel = action.WhenLabel, characters = action.CharacterNames, place = action.PlaceTitle, plotThread = action.PlotThreadTitle, chapterId = action.ChapterId };
}
