namespace Belretor.Domain.Entities;

/// <summary>
/// A chronology system for a series — the real one, or the novel's own: its epoch, the names of
/// its months, how many days each has. One per series.
/// </summary>
public sealed class SeriesCalendar
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public Guid SeriesId { get; init; }
    public required string Title { get; init; }

    /// <summary><c>gregorian</c> maps to real dates; <c>custom</c> is the world's own.</summary>
    public string Kind { get; init; } = "gregorian";

    /// <summary>"AD" for Gregorian; the novel's own epoch label for a custom calendar.</summary>
    public string EpochLabel { get; init; } = "";

    /// <summary>The months, in order.</summary>
    public IReadOnlyList<CalendarMonth> Months { get; init; } = [];

    public string Note { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}

/// <summary>One month of a calendar.</summary>
public sealed class CalendarMonth
{
    public Guid Id { get; init; }
    public Guid CalendarId { get; init; }
    public int SortOrder { get; init; }

    /// <summary>The month's name.</summary>
    public required string Name { get; init; }

    /// <summary>How many days it has — the year's cycle is their sum.</summary>
    public int Days { get; init; }

    /// <summary>Short form for the strip, if the full name is too long.</summary>
    public string ShortName { get; init; } = "";
}

/// <summary>A book band above the chapter columns — groups chapters by book.</summary>
public sealed class TimelineBookBand
{
    public Guid Id { get; init; }

    public required string Title { get; init; }

    /// <summary>Position in the sequence.</summary>
    public int SortOrder { get; init; }

    /// <summary>Chapters inside this book.</summary>
    public int ChapterCount { get; init; }
}

/// <summary>A saved prose suggestion about the timeline — stays until acknowledged or dismissed.</summary>
public sealed class TimelineSuggestion
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public Guid SeriesId { get; init; }
    public Guid BookId { get; init; }
    public Guid? ChapterId { get; init; }
    public required string Status { get; init; } // pending | acknowledged | dismissed
    public string Summary { get; init; } = "";
    public string Progress { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    public List<TimelineSuggestionItem> Items { get; init; } = [];
}

/// <summary>
/// One incident inside a suggestion — a line read off the draft.
/// PlaceEntryId anchors it to the place's map pin.
/// </summary>
public sealed class TimelineSuggestionItem
{
    public Guid Id { get; init; }
    public Guid SuggestionId { get; init; }
    public Guid UserId { get; init; }
    public required string Title { get; init; }
    public string Body { get; init; } = "";
    public string WhenLabel { get; init; } = "";
    public Guid? BookId { get; init; }
    public Guid? ChapterId { get; init; }
    public string? ChapterTitle { get; init; }
    public Guid? PlotThreadId { get; init; }
    public string? PlotThreadTitle { get; init; }
    public Guid? PlaceEntryId { get; init; }
    public string? PlaceTitle { get; init; }
    public Guid[] CharacterIds { get; init; } = [];
    public string[] CharacterNames { get; init; } = [];
    public required string Status { get; init; } // pending | dismissed | applied
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? ResolvedAt { get; init; }
}
