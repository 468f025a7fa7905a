using System;
using System.Text.Json;

namespace Belretor.Domain;

/// <summary>A story bible entry as chat sees it: type, title, body, id, alternate names and role.</summary>
public sealed record TalkBibleEntry(string EntryType, string Title, string Body, Guid Id = default, string Aliases = "", string Role = "");

/// <summary>Display helpers for assistant transcript text.</summary>
public static class TalkDisplay
{
    /// <summary>Shown when an assistant body is empty, or is structured JSON without a usable reply field, so the transcript never shows raw action/status machinery.</summary>
    public const string Unfinished = "Belretor could not finish that reply.";

    /// <summary>Returns the text shown in the transcript for a turn: assistant bodies prefer <c>reply</c> from structured JSON, user bodies are unchanged.</summary>
    public static string Shown(string role, string? body) => role == "assistant" ? Prose(body) : body ?? "";

    /// <summary>Reading prose from a structured reply envelope: <c>reply</c> is what gets shown, and a body that carries structure but no reply yields <see cref="Unfinished"/> rather than json on screen. Bodies that are not JSON pass through trimmed.</summary>
    public static string Prose(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return Unfinished;
        var trimmed = body.Trim();
        switch (trimmed[0])
        {
            // A card in the making: show the reply text as it arrives, so the transcript reads like chat
            // even while the structured fields are still streaming.
            case '{' or '[':
                if (JsonPartialText.VisibleString(trimmed, "reply") is { } reply && !string.IsNullOrWhiteSpace(reply)) return reply;
                // Without a reply, fall back to a readable inCharacter field.
                if (JsonPartialText.VisibleString(trimmed, "inCharacter") is { } inCharacter && !string.IsNullOrWhiteSpace(inCharacter)) return inCharacter;
                return IsEnvelope(trimmed) ? Unfinished : trimmed;
            default:
                return trimmed;
        }
    }

    /// <summary>Whether <paramref name="trimmed"/> is a real structured-reply envelope rather than ordinary prose that merely opens with a bracket or brace. A complete body is decidable directly: it parses as a JSON object or array. A body that does not parse counts as an envelope only while it holds fewer than eight letters: a structured body carries punctuation throughout, a prose body leads with words.</summary>
    private static bool IsEnvelope(string trimmed)
    {
        try
        {
            using var doc = JsonDocument.Parse(trimmed);
            var kind = doc.RootElement.ValueKind;
            return kind is JsonValueKind.Object or JsonValueKind.Array;
        }
        catch (JsonException)
        {
            var letters = 0;
            foreach (var ch in trimmed) if (char.IsLetter(ch)) letters++;
            return letters < 8;
        }
    }
}
