/*
 * Provides storage-free helpers for validating, normalising, filtering, ordering and reordering
 * timeline events. Callers check text with Validate and each referenced id against the ids owned
 * by the series. They then build an event with Create, which throws on invalid text and, when
 * given a calendar, passes the event through WithStory to attach story dates and a when-label.
 * Ordered sets the display order that the book and chapter views reuse. MergePartialOrder and
 * MoveWithinVisible compute a new full series order when only a filtered subset is reordered, and
 * the Match helpers map typed titles to option ids.
 */
using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// <summary>Series timeline: dated beats with lenses, characters, location, and ordering.</summary>
public static class TimelineRules
{
    public const int MaxBodyLength = 4000;
    public const int MaxWhenLabelLength = 200;

    /// <summary>
    /// Returns the first failing message, or null when all checks pass, and title rules are checked
    /// first. The body length is measured untrimmed but the when-label is trimmed first. A
    /// 210-character label made of 190 characters plus 20 spaces of padding therefore passes, while
    /// a 4001-character body fails even if its tail is whitespace.
    /// </summary>
    public static string? Validate(string title, string? body, string? whenLabel)
    {
        if (TitleRules.Validate(title) is { } error)
            return error;
        if ((body ?? "").Length > MaxBodyLength)
            return $"Event note must be {MaxBodyLength} characters or fewer.";
        if ((whenLabel ?? "").Trim().Length > MaxWhenLabelLength)
            return $"When must be {MaxWhenLabelLength} characters or fewer.";
        return null;
    }

    /// <summary>
    /// Maps both null and Guid.Empty to null, so an empty id from a form is stored as no link at
    /// all.
    /// </summary>
    public static Guid? NormaliseId(Guid? id) => id is { } g && g != Guid.Empty ? g : null;

    /// <summary>
    /// Drops Guid.Empty and duplicates while keeping first-seen order. A null sequence yields an
    /// empty list.
    /// </summary>
    public static IReadOnlyList<Guid> DistinctCharacterIds(IEnumerable<Guid> characterIds) =>
        (characterIds ?? []).Where(id => id != Guid.Empty).Distinct().ToList();

    /// <summary>
    /// A null id passes and only a supplied id outside the set fails. The chapter, thread, track
    /// and place validators below follow the same pattern.
    /// </summary>
    public static string? ValidateBook(Guid? bookId, IReadOnlySet<Guid> seriesBookIds) =>
        bookId is { } id && !seriesBookIds.Contains(id)
            ? "Book must belong to this series."
            : null;

    public static string? ValidateChapter(Guid? chapterId, IReadOnlySet<Guid> seriesChapterIds) =>
        chapterId is { } id && !seriesChapterIds.Contains(id)
            ? "Chapter must belong to a book in this series."
            : null;

    /// <summary>
    /// Consistency is only checked when both ids are supplied. A chapter missing from the map
    /// counts as a mismatch.
    /// </summary>
    public static string? ValidateChapterBook(Guid? chapterId, Guid? bookId,
        IReadOnlyDictionary<Guid, Guid> chapterToBook)
    {
        if (chapterId is not { } cid || bookId is not { } bid)
            return null;
        return chapterToBook.TryGetValue(cid, out var linked) && linked == bid
            ? null
            : "Chapter must belong to the chosen book.";
    }

    public static string? ValidateThread(Guid? threadId, IReadOnlySet<Guid> seriesThreadIds) =>
        threadId is { } id && !seriesThreadIds.Contains(id)
            ? "Plot line must belong to this series."
            : null;

    public static string? ValidateTrack(Guid? trackId, IReadOnlySet<Guid> seriesTrackIds) =>
        trackId is { } id && !seriesTrackIds.Contains(id)
            ? "Timeframe must belong to this series."
            : null;

    public static string? ValidatePlace(Guid? placeId, IReadOnlySet<Guid> seriesPlaceIds) =>
        placeId is { } id && !seriesPlaceIds.Contains(id)
            ? "Place must be a place entry on this series."
            : null;

    /// <summary>
    /// Fails on the first id not in the set, and an empty sequence passes. Guid.Empty is not
    /// filtered here, so it fails unless the set contains it.
    /// </summary>
    public static string? ValidateCharacters(IEnumerable<Guid> characterIds, IReadOnlySet<Guid> seriesCharacterIds)
    {
        foreach (var id in characterIds)
        {
            if (!seriesCharacterIds.Contains(id))
                return "Character must belong to this series.";
        }
        return null;
    }

    /// <summary>
    /// An explicit book wins even if it differs from the chapter's book. Otherwise the chapter's
    /// book is used, and a chapter missing from the map gives null.
    /// </summary>
    public static Guid? InferBookId(Guid? bookId, Guid? chapterId,
        IReadOnlyDictionary<Guid, Guid> chapterToBook)
    {
        if (bookId is not null)
            return bookId;
        if (chapterId is { } cid && chapterToBook.TryGetValue(cid, out var from))
            return from;
        return null;
    }

    public static bool MatchesBook(TimelineEvent ev, Guid bookId) => ev.BookId == bookId;

    /// <summary>
    /// Events with equal SortOrder fall back to creation time and then to title ignoring case, so
    /// their order is repeatable.
    /// </summary>
    public static IReadOnlyList<TimelineEvent> Ordered(IEnumerable<TimelineEvent> events) =>
        events
            .OrderBy(e => e.SortOrder)
            .ThenBy(e => e.CreatedAt)
            .ThenBy(e => e.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static IReadOnlyList<TimelineEvent> ForBook(IEnumerable<TimelineEvent> events, Guid bookId) =>
        Ordered(events.Where(e => MatchesBook(e, bookId)));

    public static IReadOnlyList<TimelineEvent> ForChapter(IEnumerable<TimelineEvent> events, Guid chapterId) =>
        Ordered(events.Where(e => e.ChapterId == chapterId));

    /// <summary>
    /// Keeps events linked to the book that have no chapter yet.
    /// </summary>
    public static IReadOnlyList<TimelineEvent> UnplacedInBook(IEnumerable<TimelineEvent> events, Guid bookId) =>
        Ordered(events.Where(e => MatchesBook(e, bookId) && e.ChapterId is null));

    /// <summary>
    /// Reorders a subset inside the full series order. The slots held by requested ids stay where
    /// they are but are refilled in the requested order. For example, series [A,B,C,D] with
    /// requested [D,B] refills B's and D's slots (index 1 and 3) with D then B, giving [A,D,C,B].
    /// Requested ids not in the series are dropped and duplicates removed, and if none remain the
    /// series order is returned unchanged.
    /// </summary>
    public static IReadOnlyList<Guid> MergePartialOrder(IReadOnlyList<Guid> seriesIds,
        IReadOnlyList<Guid> requestedIds)
    {
        var seriesSet = seriesIds.ToHashSet();
        var requested = requestedIds.Where(seriesSet.Contains).Distinct().ToList();
        if (requested.Count == 0)
            return seriesIds.ToList();

        var moving = requested.ToHashSet();
        var queue = new Queue<Guid>(requested);
        return seriesIds.Select(id => moving.Contains(id) ? queue.Dequeue() : id).ToList();
    }

    /// <summary>
    /// Swaps movedId with the visible neighbour delta steps away, then merges the result back so
    /// hidden ids keep their places. It returns null when the id is not visible or the target index
    /// falls outside the visible list. For example, visible [B,D] within [A,B,C,D] with D moved by
    /// -1 becomes [D,B], which merges to [A,D,C,B].
    /// </summary>
    public static IReadOnlyList<Guid>? MoveWithinVisible(IReadOnlyList<Guid> seriesIds,
        IReadOnlyList<Guid> visibleIds, Guid movedId, int delta)
    {
        var visible = visibleIds.ToList();
        var index = visible.IndexOf(movedId);
        var target = index + delta;
        if (index < 0 || target < 0 || target >= visible.Count)
            return null;

        (visible[index], visible[target]) = (visible[target], visible[index]);
        return MergePartialOrder(seriesIds, visible);
    }

    public static TimelineEvent Create(
        Guid userId,
        Guid seriesId,
        string title,
        string? body,
        string? whenLabel,
        Guid? bookId,
        Guid? chapterId,
        Guid? plotThreadId,
        Guid? placeEntryId,
        int sortOrder,
        DateTimeOffset now,
        IReadOnlyList<TimelineEventCharacter>? characters = null,
        Guid? trackId = null,
        string? status = null,
        StoryDate? storyStart = null,
        StoryDate? storyEnd = null,
        SeriesCalendarSpec? calendar = null)
    {
        // Validation runs on the raw input, so invalid text throws ArgumentException before any
        // event is built.
        if (Validate(title, body, whenLabel) is { } error)
            throw new ArgumentException(error);

        var ev = new TimelineEvent
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            SeriesId = seriesId,
            Title = TitleRules.Normalise(title),
            Body = (body ?? "").Trim(),
            WhenLabel = (whenLabel ?? "").Trim(),
            BookId = NormaliseId(bookId),
            ChapterId = NormaliseId(chapterId),
            PlotThreadId = NormaliseId(plotThreadId),
            PlaceEntryId = NormaliseId(placeEntryId),
            TrackId = NormaliseId(trackId),
            Status = TimelineEventStatuses.Normalise(status),
            SortOrder = sortOrder,
            CreatedAt = now,
            UpdatedAt = now,
            Characters = characters ?? [],
        };
        // Without a calendar the story dates are ignored and the label stays as typed.
        return calendar is not null ? WithStory(ev, storyStart, storyEnd, calendar) : ev;
    }

    /// <summary>
    /// Returns a new event that copies every other field and replaces the story date fields and
    /// ordinals. The label is regenerated from the span when it was generated before or is blank. A
    /// label the user typed therefore survives date changes, while a generated one follows them.
    /// </summary>
    public static TimelineEvent WithStory(TimelineEvent ev,
        StoryDate? start, StoryDate? end, SeriesCalendarSpec calendar)
    {
        var generated = ev.WhenLabelGenerated || string.IsNullOrWhiteSpace(ev.WhenLabel);
        var wl = generated
            ? CalendarRules.FormatSpan(start, end, calendar)
            : ev.WhenLabel;
        return new TimelineEvent
        {
            Id = ev.Id,
            UserId = ev.UserId,
            SeriesId = ev.SeriesId,
            Title = ev.Title,
            Body = ev.Body,
            WhenLabel = wl,
            WhenLabelGenerated = generated,
            BookId = ev.BookId,
            ChapterId = ev.ChapterId,
            PlotThreadId = ev.PlotThreadId,
            PlaceEntryId = ev.PlaceEntryId,
            TrackId = ev.TrackId,
            Status = ev.Status,
            BookTitle = ev.BookTitle,
            ChapterTitle = ev.ChapterTitle,
            PlotThreadTitle = ev.PlotThreadTitle,
            PlaceTitle = ev.PlaceTitle,
            TrackTitle = ev.TrackTitle,
            TrackKind = ev.TrackKind,
            TrackAccent = ev.TrackAccent,
            ImageStorageKey = ev.ImageStorageKey,
            ImageContentType = ev.ImageContentType,
            StoryYear = start?.Year,
            StoryMonth = start?.Month,
            StoryDay = start?.Day,
            StoryEndYear = end?.Year,
            StoryEndMonth = end?.Month,
            StoryEndDay = end?.Day,
            StoryOrdinal = CalendarRules.Ordinal(start, calendar, false),
            StoryEndOrdinal = CalendarRules.Ordinal(end, calendar, true),
            SortOrder = ev.SortOrder,
            CreatedAt = ev.CreatedAt,
            UpdatedAt = ev.UpdatedAt,
            Characters = ev.Characters,
        };
    }

    /// <summary>
    /// If the entry is already present, the list is returned unchanged and unsorted. Otherwise the
    /// entry is appended and the list is sorted by title ignoring case.
    /// </summary>
    public static IReadOnlyList<TimelineEventCharacter> WithCharacter(
        IEnumerable<TimelineEventCharacter> characters,
        TimelineEventCharacter add)
    {
        var list = characters.ToList();
        if (list.Any(c => c.EntryId == add.EntryId))
            return list;
        list.Add(add);
        return list.OrderBy(c => c.Title, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Removes every character with that entry id. An id that is absent leaves the list as it was.
    /// </summary>
    public static IReadOnlyList<TimelineEventCharacter> WithoutCharacter(
        IEnumerable<TimelineEventCharacter> characters,
        Guid entryId) =>
        characters.Where(c => c.EntryId != entryId).ToList();

    /// <summary>
    /// Blank titles match nothing. Both sides are trimmed and compared ignoring case, and the first
    /// match wins when titles repeat.
    /// </summary>
    public static Guid? MatchOption(string? title, IEnumerable<TimelineOption> options)
    {
        if (string.IsNullOrWhiteSpace(title))
            return null;
        var needle = title.Trim();
        return options.FirstOrDefault(option =>
            string.Equals(option.Title.Trim(), needle, StringComparison.OrdinalIgnoreCase))?.Id;
    }

    /// <summary>
    /// Uses the same trimmed, case-insensitive, first-match rule as MatchOption, but against
    /// chapter options.
    /// </summary>
    public static Guid? MatchChapter(string? title, IEnumerable<PlotChapterOption> chapters)
    {
        if (string.IsNullOrWhiteSpace(title))
            return null;
        var needle = title.Trim();
        return chapters.FirstOrDefault(chapter =>
            string.Equals(chapter.Title.Trim(), needle, StringComparison.OrdinalIgnoreCase))?.Id;
    }

    /// <summary>
    /// The options are materialised once so they are not re-enumerated for each title. Unmatched
    /// titles are dropped, and the results pass through DistinctCharacterIds, which removes
    /// duplicates and Guid.Empty.
    /// </summary>
    public static IReadOnlyList<Guid> MatchOptions(IEnumerable<string> titles,
        IEnumerable<TimelineOption> options)
    {
        var catalog = options.ToList();
        return DistinctCharacterIds((titles ?? [])
            .Select(title => MatchOption(title, catalog))
            .Where(id => id is not null)
            .Select(id => id!.Value));
    }
}
