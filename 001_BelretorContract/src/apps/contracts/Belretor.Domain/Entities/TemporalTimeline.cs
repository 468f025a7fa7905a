using System.Collections.Generic;

namespace Belretor.Domain.Entities;

/// <summary>
/// One event on the series timeline. Beats live on the NARRATIVE clock — a
/// story event's position in the story world — not on real time (ADR 0031).
/// <see cref="SortOrder"/> is the single authoritative position: the UI drag
/// and gap-maker both write it, the assistant reasons over it. It is NOT the
/// same concept as an entry-level temporal location (LOCATIONS.md) or a
/// chapter's <c>placed_at_version</c> anchor — those answer "where does this
/// live at read time", not "where does this sit in the story".
/// <para>
/// Optional <see cref="Body"/> (full prose, when written out) and
/// <see cref="Characters"/> (which characters are present) let one row carry
/// an eventful character scene too, not only a narrated beat.
/// </para>
/// <para>
/// <see cref="StoryYear"/>/<see cref="StoryMonth"/>/<see cref="StoryDay"/>
/// and <see cref="StoryOrdinal"/> carry a structured calendar position
/// alongside the existing freeform line and the sortable fallback ordinal —
/// the same three-way coexistence a <c>temporal_location</c> has on the
/// entry side (LOCATIONS.md) between calendar scheme, numeric fallback, and
/// the still-present freeform text. <see cref="StoryEndYear"/>/
/// <see cref="StoryEndMonth"/>/<see cref="StoryEndDay"/> and
/// <see cref="StoryEndOrdinal"/> are an optional range END — set only when
/// the beat spans a span of time (hours or days) rather than a single
/// instant. No manual reorder endpoint exists for any of these — the system
/// derives them from the freeform line and the seeded reference point,
/// exactly as <c>placed_at_version</c> is reassigned silently by stamping
/// (ADR 0029).
/// </para>
/// <para>
/// <see cref="TrackId"/> places the beat on one of the series' named
/// timeline tracks (ADR 0036) — the <c>main</c> spine seeded with every new
/// series, a custom parallel track typed in, or a branch a reversal split
/// off. <see cref="BookId"/>, <see cref="ChapterId"/>, and
/// <see cref="PlotThreadId"/> tag which book's run of beats a tab shows,
/// which chapter (if any) the beat falls inside, and which plot thread the
/// beat advances — nullable because nothing requires a beat be hung on any
/// one of them before it has a home. Those snapshot display titles come back
/// joined by the read model so callers do not need a second lookup for an
/// ordinary label; the IDs remain the authority for edits.
/// <see cref="TrackKind"/>, <see cref="TrackAccent"/> and
/// <see cref="TrackTitle"/> are the same kind of snapshot display fields for
/// the lane itself. They are advisory on read — an event carries
/// <see cref="TrackId"/> only and reads its own lane's metadata back, it
/// never re-declares it.
/// </para>
/// <para>
/// <see cref="ImageStorageKey"/> (server-omitted like
/// <c>Chapter.ImageStorageKey</c>) is the event's optional picture — a
/// photo, a map crop, or a drawing (ADR 0035). The picture's bytes
/// themselves never ride the event payload; they are fetched only when
/// something actually renders them.
/// </para>
/// </summary>
public sealed class TimelineEvent
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public Guid SeriesId { get; init; }

    public Guid? BookId { get; init; }
    public Guid? ChapterId { get; init; }
    public Guid? PlotThreadId { get; init; }
    public Guid? PlaceEntryId { get; init; }

    /// <summary>Which named timeline track this beat sits on — the series'
    /// <c>main</c> spine, a seed lane, a custom parallel track, or a branch
    /// (ADR 0036).</summary>
    public Guid? TrackId { get; init; }

    /// <summary>Snapshot of the current display title of <see cref="BookId"/>.
    /// Omitted when there is no book or when the caller has no READ path to
    /// the tagged book (ADR 0069).</summary>
    public string? BookTitle { get; init; }

    /// <summary>Snapshot of the current display title of <see cref="ChapterId"/>.
    /// Omitted when there is no chapter or when the caller has no READ path to
    /// the chapter's book — a deleted chapter keeps the beat but reads back
    /// unnamed, parallel to a deleted plot thread.</summary>
    public string? ChapterTitle { get; init; }

    /// <summary>Snapshot of the current display title of <see cref="PlotThreadId"/>.
    /// Omitted when there is no plot thread or when the thread was deleted —
    /// the beat survives that delete but there is no longer a title to
    /// surface.</summary>
    public string? PlotThreadTitle { get; init; }

    /// <summary>Snapshot of the current display title of <see cref="PlaceEntryId"/>.
    /// A place is shared catalogue reference data, not book-scoped, so —
    /// unlike the book/chapter/thread snapshots above — this resolves for any
    /// caller with a READ path to the narrator row (ADR 0069); omitted only
    /// when there is no place or when the place was deleted.</summary>
    public string? PlaceTitle { get; init; }

    /// <summary>Snapshot of the current display title of <see cref="TrackId"/>.</summary>
    public string? TrackTitle { get; init; }

    /// <summary>Snapshot of <see cref="TrackId"/>'s <c>kind</c>.</summary>
    public string? TrackKind { get; init; }

    /// <summary>Snapshot of <see cref="TrackId"/>'s <c>accent</c>.</summary>
    public string? TrackAccent { get; init; }

    public string? ImageStorageKey { get; set; }
    public string? ImageContentType { get; set; }

    public required string Title { get; init; }

    public string Body { get; init; } = "";

    /// <summary>The narrator's own words for this beat's temporal position —
    /// "the year the walls went up", "Midsummer", "around the time of the
    /// flood". A beat's exact place on the narrative clock is allowed to be
    /// a guess without pretending that guess is measurable (ADR 0033). An
    /// empty string means "not recorded, and fine".</summary>
    public string WhenLabel { get; init; } = "";

    public bool WhenLabelGenerated { get; init; }

    /// <summary>"accepted" (a committed story beat) or "proposed" — the
    /// narrator has floated this beat in chat but nothing has committed it
    /// yet (ADR 0031). A column here, never its own table — it is the same
    /// beat, still on the same timeline, just not yet confirmed.</summary>
    public string Status { get; init; } = "accepted";

    /// <summary>Structured narrative position: the story year this beat
    /// occurs in. <see cref="WhenLabel"/> stays the narrator's own words for
    /// where that point is, independent of whether these numbers are also
    /// known. Null until inferred.</summary>
    public int? StoryYear { get; init; }

    /// <summary>Structured narrative position: the story month (1-12). Null
    /// alongside <see cref="StoryYear"/> when the label names only a year.</summary>
    public int? StoryMonth { get; init; }

    /// <summary>Structured narrative position: the story day of month (1-31).
    /// Null alongside <see cref="StoryYear"/>/<see cref="StoryMonth"/> when
    /// the label names only a coarser span.</summary>
    public int? StoryDay { get; init; }

    /// <summary>Optional range END: the story year this beat stops being
    /// true at, when it spans a span of time (a hunt, a siege, a reign)
    /// rather than a single instant. Null when this beat is an instant, not
    /// a span.</summary>
    public int? StoryEndYear { get; init; }

    /// <summary>Optional range END: the story month. Null alongside
    /// <see cref="StoryEndYear"/> when the span's END is coarser than a
    /// month.</summary>
    public int? StoryEndMonth { get; init; }

    /// <summary>Optional range END: the story day of month. Null alongside
    /// <see cref="StoryEndYear"/>/<see cref="StoryEndMonth"/> when the
    /// span's END is coarser than a day.</summary>
    public int? StoryEndDay { get; init; }

    /// <summary>Sortable narrative position: a monotonic ordinal on the
    /// numeric fallback clock. A lower ordinal sorts earlier on the
    /// narrative clock; <see cref="SortOrder"/> remains the authoritative
    /// TABLE position. Null until populated.</summary>
    public long? StoryOrdinal { get; init; }

    /// <summary>The range END counterpart to <see cref="StoryOrdinal"/> —
    /// the narrative clock's ordinal where this beat's span stops being
    /// true. Null when this beat is an instant.</summary>
    public long? StoryEndOrdinal { get; init; }

    public IReadOnlyList<TimelineEventCharacter> Characters { get; init; } = [];

    public int SortOrder { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}

/// <summary>A character present at a timeline event — server-joined with
/// each character's CURRENT title at read time (a rename never leaves a
/// stale name on a beat; ADR 0029).</summary>
public sealed class TimelineEventCharacter
{
    public Guid EventId { get; init; }
    public Guid EntryId { get; init; }
    public required string Title { get; init; }
}

public sealed class TimelineOption
{
    public Guid Id { get; init; }
    public required string Title { get; init; }
}
