using System.Collections.Generic;

namespace Belretor.Domain.Contracts;

/// <summary>
/// Bible entry from an import preview.
/// </summary>
public sealed record ImportPreviewBibleDto(
    string EntryType,
    string Title,
    string BodyMarkdown,
    string VoiceNotes,
    string Role = "",
    string Aliases = "",
    string Region = "",
    string Climate = "",
    IReadOnlyList<string>? Quotes = null,
    CharacterProfile? Profile = null,
    PlaceProfile? Place = null);
