using System.Collections.Generic;

namespace Belretor.Domain;

/// <summary>
/// Ask Belretor prompt payload for the dated-events timeline view,
/// distinct from the chapter index view.
/// Carries every dated event across the series (or one book),
/// each with its book title and resolved "when" label, plus recent talk on the active
/// timeline+event scope.
/// </summary>
public sealed record TimelineTalkPromptContext(
    string                             SeriesTitle,
    string                             Synopsis,
    IReadOnlyList<TalkBibleEntry>      Bible,
    IReadOnlyList<IdeaBookContext>     Books,
    IReadOnlyList<string>              Threads,
    IReadOnlyList<string>              Tracks,
    IReadOnlyList<string>              Places,
    IReadOnlyList<string>              ChapterTitles,
    IReadOnlyList<TimelineTalkEventContext> Events,
    System.Guid?                       FilterBookId,
    string                             FilterBookTitle,
    string                             Question,
    IReadOnlyList<TalkThreadLine>      RecentThread,
    string?                            CalendarLine = null);

/// <summary>
/// One dated event inside the timeline talk
/// context. <paramref name="WhenLabel"/> is the resolved date label of the event.
/// </summary>
public sealed record TimelineTalkEventContext(
    System.Guid Id,
    string      Title,
    string      Body,
    string      WhenLabel,
    string      BookTitle,
    string      People,
    string      Status = "accepted");
