using System.Collections.Generic;

namespace Belretor.Domain;

// One chapter's metadata as stored: its title, the ordering, the storage key and cached body, an
// optional chapter number and how that number is typed ("numbered" by default).
public sealed record StoredCopyChapter(int SortOrder, string Title, string StorageKey, string CachedBody,
    int? Number = null, string Kind = "numbered");

// One Bible entry. Role, Aliases, Region and Climate are filled in per entry; ImageStorageKey and
// ImageContentType describe the entry's portrait, if it has one. Quotes are the lines kept for the
// entry. Every optional field defaults, so entries written without them load fine.
public sealed record StoredCopyBible(string EntryType, string Title, string StorageKey, string CachedBody,
    string? VoiceNotes = null, string Role = "", string Aliases = "", string Region = "", string Climate = "",
    string? ImageStorageKey = null, string? ImageContentType = null, IReadOnlyList<string>? Quotes = null,
    IReadOnlyList<StoredCopyBibleImage>? ExtraImages = null,
    CharacterProfile? Profile = null, PlaceProfile? Place = null);

// One asset link: the relative path of an asset in the original copy, and the storage key of the
// image that backs it.
public sealed record StoredCopyAsset(string RelativePath, string StorageKey);

// A secondary image on a Bible entry. The entry's primary portrait is still kept on the entry row
// (ImageStorageKey/ImageContentType); these are the entry's additional views.
public sealed record StoredCopyBibleImage(string StorageKey, string ContentType);

// A whole story as stored: its title, the Bible entries and the books.
public sealed record StoredCopySeries(string Title, IReadOnlyList<StoredCopyBible> Bible, IReadOnlyList<StoredCopyBook> Books);
