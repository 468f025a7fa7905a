using System;
using System.Collections.Generic;

namespace Belretor.Domain.Contracts;

/// <summary>The full content of one encyclopedia topic (entry).</summary>
public sealed record BibleEntryDto(
    Guid Id,
    Guid SeriesId,
    string EntryType,
    string Title,
    string BodyMarkdown,
    string VoiceNotes,
    int SortOrder,
    DateTimeOffset UpdatedAt,
    string Role = "",
    string Aliases = "",
    string Region = "",
    string Climate = "",
    bool HasImage = false,
    string? ImagePath = null,
    IReadOnlyList<BibleQuoteDto>? Quotes = null,
    IReadOnlyList<BibleLinkedEventDto>? KeyEvents = null,
    IReadOnlyList<BibleLinkedSheetDto>? LinkedCharacters = null,
    IReadOnlyList<BibleImageDto>? Images = null,
        string Gender = "",
        string Age = "",
        string Origin = "",
        string Lives = "",
        string Appearance = "",
        string Background = "",
        string Personality = "",
        string Skills = "",
        string Flaws = "",
        string PlaceType = "",
        string Look = "",
        string Atmosphere = "");
