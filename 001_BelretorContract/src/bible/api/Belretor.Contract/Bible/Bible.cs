/*
 * Immutable record types that carry data for bible-entry calls: updating an entry, adding a quote,
 * asking for an imagined profile and its result, and reordering entries.
 */
using System;
using System.Collections.Generic;

namespace Belretor.Domain.Contracts
{
    /// <summary>
    /// Only the first three fields are required, and every later field defaults to null, so callers
    /// may name just the fields they set.
    /// </summary>
    public sealed record UpdateBibleEntryRequest(
        string EntryType,
        string Title,
        string BodyMarkdown,
        string? VoiceNotes = null,
        string? Role = null,
        string? Aliases = null,
        string? Region = null,
        string? Climate = null,
        string? Gender = null,
        string? Age = null,
        string? Origin = null,
        string? Lives = null,
        string? Appearance = null,
        string? Background = null,
        string? Personality = null,
        string? Skills = null,
        string? Flaws = null,
        string? PlaceType = null,
        string? Look = null,
        string? Atmosphere = null);

    public sealed record CreateBibleQuoteRequest(string Quote, Guid? ChapterId = null);

    public sealed record ImagineProfileRequest(string? Prompt = null);

    /// <summary>
    /// Code and Entry default to null, so a result may carry only the configuration flag and a
    /// message.
    /// </summary>
    public sealed record ImagineProfileResultDto(
        bool GrokConfigured,
        string Message,
        string? Code = null,
        BibleEntryDto? Entry = null);

    /// <summary>
    /// IReadOnlyList exposes no mutators through this record.
    /// </summary>
    public sealed record ReorderBibleEntriesRequest(IReadOnlyList<Guid> EntryIds);
}
