using System.Text;
using System.Text.Json;

namespace Belretor.Domain;

/// <summary>One quoted-phrase edit suggestion produced by the AI Talk assistant.</summary>
public sealed record TalkEdit(string Quote, string Suggestion);

/// <summary>
/// The original-quote → revised-text format the Talk contract asks the model to emit, and the rules
/// that keep a suggestion safe to apply.
/// </summary>
public static class TalkEditRules
{
    /// <summary>The most suggestions shown under one reply.</summary>
    public const int MaxPerReply = 6;

    public const int QuoteMaxChars = 4000;
    public const int SuggestionMaxChars = 4000;

    /// <summary>
    /// Identifier for one suggestion, derived from the reply it came from and its position.
    /// Deterministic so a reply reads the same wherever it is served.
    /// </summary>
    public static Guid IdFor(Guid messageId, int index)
    {
        var bytes = messageId.ToByteArray();
        var salt = (byte)(index + 1);
        bytes[0] ^= salt;
        bytes[1] ^= (byte)(salt * 31);
        bytes[15] ^= salt;
        return new Guid(bytes);
    }

    /// <summary>Read edits out of an already-parsed JSON root. Malformed entries are skipped.</summary>
    public static IReadOnlyList<TalkEdit> Parse(JsonElement root)
    {
        if (!root.TryGetProperty("edits", out var edits) || edits.ValueKind != JsonValueKind.Array) return [];

        var found = new List<TalkEdit>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in edits.EnumerateArray())
        {
            if (found.Count >= MaxPerReply) break;
            if (item.ValueKind != JsonValueKind.Object) continue;
            if (TryRead(item, out var edit) && seen.Add(edit!.Quote)) found.Add(edit);
        }
        return found;
    }

    /// <summary>Read edits out of the JSON document the prompt asks for.</summary>
    public static IReadOnlyList<TalkEdit> FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Array) return [];

            var found = new List<TalkEdit>();
            foreach (var item in document.RootElement.EnumerateArray())
            {
                if (found.Count >= MaxPerReply) break;
                if (TryRead(item, out var edit)) found.Add(edit!);
            }
            return found;
        }
        catch (JsonException) { return []; }
    }

    /// <summary>The JSON stored on the message, or null when there are no suggestions.</summary>
    public static string? ToJson(IReadOnlyList<TalkEdit>? edits)
    {
        if (edits is null || edits.Count == 0) return null;
        return JsonSerializer.Serialize(edits.Take(MaxPerReply).Select(edit => new
        {
            quote = edit.Quote,
            suggestion = edit.Suggestion,
        }));
    }

    static bool TryRead(JsonElement item, out TalkEdit? edit)
    {
        edit = null;
        if (item.ValueKind != JsonValueKind.Object) return false;

        string? quote = item.TryGetProperty("quote", out var q) && q.ValueKind == JsonValueKind.String
            ? q.GetString() : null;
        string? suggestion = item.TryGetProperty("suggestion", out var s) && s.ValueKind == JsonValueKind.String
            ? s.GetString() : null;

        if (string.IsNullOrWhiteSpace(quote) || string.IsNullOrWhiteSpace(suggestion)) return false;
        quote = quote.Trim();
        suggestion = suggestion.Trim();
        if (quote.Length == 0 || quote.Length > QuoteMaxChars || suggestion.Length > SuggestionMaxChars) return false;

        // A suggestion identical to the quote is a no-op the author has to dismiss anyway.
        if (string.Equals(quote, suggestion, StringComparison.Ordinal)) return false;

        edit = new TalkEdit(quote, suggestion);
        return true;
    }
}
