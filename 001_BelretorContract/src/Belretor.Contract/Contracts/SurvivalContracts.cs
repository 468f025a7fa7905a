namespace Belretor.Domain.Contracts;

/// <summary>Request body for Bible entry creation.</summary>
public sealed record CreateBibleEntryRequest(
    string EntryType,
    string Title,
    string BodyMarkdown,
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
