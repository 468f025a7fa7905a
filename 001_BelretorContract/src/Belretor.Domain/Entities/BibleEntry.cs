/*
 * Holds one series bible sheet and the small records hung off it: quotes, key events, linked
 * sheets and images. Character and place traits are stored as flat string columns.
 * CharacterProfile and PlaceProfile build a new object from those columns on every read, so they
 * always reflect the current values. Each related list starts as an empty array, so an entry whose
 * relations were never loaded enumerates as empty rather than null.
 */
namespace Belretor.Domain.Entities;

public sealed class BibleEntry
{
    public Guid Id { get; init; }
    public Guid SeriesId { get; init; }
    public required string Title { get; init; }
    /// <summary>
    /// Defaults to "character", the same default BibleLinkedSheet.EntryType uses.
    /// </summary>
    public string EntryType { get; init; } = "character";
    /// <summary>
    /// Unlike the init-only columns around it, BodyMarkdown and StorageKey can be reassigned on an
    /// existing instance.
    /// </summary>
    public string BodyMarkdown { get; set; } = "";
    public string? StorageKey { get; set; }
    public string VoiceNotes { get; init; } = "";
    public string Role { get; init; } = "";
    /// <summary>
    /// A single string here, whereas CanonEntity keeps its aliases as a list.
    /// </summary>
    public string Aliases { get; init; } = "";
    public string Region { get; init; } = "";
    public string Climate { get; init; } = "";
    public string Gender { get; init; } = "";
    public string Age { get; init; } = "";
    public string Origin { get; init; } = "";
    public string Lives { get; init; } = "";
    public string Appearance { get; init; } = "";
    public string Background { get; init; } = "";
    public string Personality { get; init; } = "";
    public string Skills { get; init; } = "";
    public string Flaws { get; init; } = "";
    public string PlaceType { get; init; } = "";
    public string Look { get; init; } = "";
    public string Atmosphere { get; init; } = "";

    /// <summary>The traits half of the sheet: the character fields, assembled from the flat columns.</summary>
    public CharacterProfile CharacterProfile => new(
        Gender, Age, Origin, Lives, Appearance, Background, Personality, Skills, Flaws);

    /// <summary>The place half: type, look, atmosphere.</summary>
    public PlaceProfile PlaceProfile => new(PlaceType, Look, Atmosphere);
    public string ImageStorageKey { get; set; }
    public string ImageContentType { get; set; }
    /// <summary>
    /// These lists can be replaced after construction; each starts as an empty array rather than
    /// null.
    /// </summary>
    public IReadOnlyList<BibleQuote> Quotes { get; set; } = Array.Empty<BibleQuote>();
    public IReadOnlyList<BibleLinkedEvent> KeyEvents { get; set; } = Array.Empty<BibleLinkedEvent>();
    public IReadOnlyList<BibleLinkedSheet> LinkedCharacters { get; set; } = Array.Empty<BibleLinkedSheet>();
    public IReadOnlyList<BibleImage> Images { get; set; } = Array.Empty<BibleImage>();
    public int SortOrder { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}

/// <summary>
/// An image tied to its entry through EntryId. Source defaults to "upload", and Prompt stays null
/// unless one is supplied.
/// </summary>
public sealed class BibleImage
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public Guid EntryId { get; init; }
    public required string StorageKey { get; init; }
    public required string ContentType { get; init; }
    public string Source { get; init; } = "upload";
    public int SortOrder { get; init; }
    public string? Prompt { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}

/// <summary>
/// A slim event reference used in KeyEvents. WhenLabel is free text defaulting to empty, and
/// SortOrder orders the events.
/// </summary>
public sealed class BibleLinkedEvent
{
    public Guid Id { get; init; }
    public Guid SeriesId { get; init; }
    public required string Title { get; init; }
    public string WhenLabel { get; init; } = "";
    public int SortOrder { get; init; }
}

/// <summary>
/// A reference to another sheet that carries only its id, title and type, not its full content.
/// </summary>
public sealed class BibleLinkedSheet
{
    public Guid Id { get; init; }
    public required string Title { get; init; }
    public string EntryType { get; init; } = "character";
}

public sealed class BibleQuote
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public Guid EntryId { get; init; }
    /// <summary>
    /// Nullable, so a quote can exist without being tied to any chapter.
    /// </summary>
    public Guid? ChapterId { get; init; }
    public required string Quote { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}
