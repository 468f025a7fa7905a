/*
 * Describes a sync conflict for display. The label comes from the records' Title field, and
 * previews and one-line excerpts are built from their JSON payloads.
 */
using System.Text.Json;
using Belretor.Core.Cloud;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Cloud;

/// <summary>A record both sides changed, or a chapter held until the author chooses a version.</summary>
public sealed record CloudConflict(string Key, CloudSyncRecord? Local, CloudSyncRecord? Remote, bool LocalUnchanged)
{
    /// <summary>Local titles of books, chapters and entries, to name continuity records.</summary>
    public IReadOnlyDictionary<Guid, string>? SourceNames { get; init; }

    /// <summary>
    /// Deleted records have no title, so a deleted local side falls back to the remote title, then
    /// to the key.
    /// </summary>
    public string Label => Title(Local) ?? Title(Remote) ?? Key;

    public string LocalPreview => Preview(Local, SourceNames);

    public string RemotePreview => Preview(Remote, SourceNames);

    public static string Preview(CloudSyncRecord? record, IReadOnlyDictionary<Guid, string>? names)
    {
        if (record is null) return "";
        if (record.Deleted) return L10n.T("Removed");
        if (ContinuityRecords.IsKind(record.Kind)) return ContinuityConflictPreview.Describe(record, names!);
        // Joins title, body and path with blank lines, skipping missing ones; a payload with none
        // of them shows the record key.
        var text = string.Join("\n\n", new[] { Title(record), Field(record, "BodyMarkdown"), Field(record, "Path") }
            .Where(part => !string.IsNullOrEmpty(part)));
        return text.Length > 0 ? text : record.Key;
    }

    /// <summary>One line of a preview, short enough for the banner.</summary>
    public static string Excerpt(string text)
    {
        // Splitting on a null separator breaks at any whitespace, so line breaks and runs of
        // spaces become single spaces.
        var line = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Longer lines keep 159 characters plus an ellipsis, so an excerpt is at most 160.
        return line.Length <= 160 ? line : line[..159] + "…";
    }

    private static string? Title(CloudSyncRecord? record) => record is { Deleted: false } ? Field(record, "Title") : null;

    private static string? Field(CloudSyncRecord record, string name)
    {
        try
        {
            // Malformed JSON, a non-object root or a non-string field all give null.
            using var json = JsonDocument.Parse(record.Payload);
            return json.RootElement.ValueKind == JsonValueKind.Object && json.RootElement.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
        catch (JsonException) { return null; }
    }
}
