#nullable enable

namespace Belretor.Domain;

/// <summary>
/// One entry in a book's portable Bible — the character/place/lore reference
/// consulted while drafting or revising.
/// </summary>
/// <param name="Profile">Structured character-profile fields. Null when the entry
/// carries no character profile.</param>
/// <param name="Place">Structured place profile. Null when the entry carries no
/// place profile.</param>
public sealed record LocalCopyBibleEntry(
    string EntryType,
    string Title,
    string BodyMarkdown,
    string? VoiceNotes = null,
    string Role = "",
    string Aliases = "",
    string Region = "",
    string Climate = "",
    IReadOnlyList<string>? Quotes = null,
    LocalCopyAsset? Image = null,
    string? ImageStorageKey = null,
    string? ImageContentType = null,
    IReadOnlyList<StoredCopyBibleImage>? ExtraImages = null,
    CharacterProfile? Profile = null,
    PlaceProfile? Place = null);
