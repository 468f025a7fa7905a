using Belretor.Domain.Contracts;
using Belretor.Domain.Entities;

namespace Belretor.Domain;

public static class PlotGridRules
{
    public const int MaxBodyLength = 4000;

    public static string? ValidateThread(string title) => TitleRules.Validate(title);

    public static string? ValidateCard(string title, string? body)
    {
        var titleError = TitleRules.Validate(title);
        if (titleError is not null)
        {
            return titleError;
        }

        if ((body ?? "").Length > MaxBodyLength)
        {
            return $"Beat note must be {MaxBodyLength} characters or fewer.";
        }

        return null;
    }

    public static string? ValidateChapterLink(Guid? chapterId, IReadOnlySet<Guid> seriesChapterIds)
    {
        if (chapterId is null || chapterId == Guid.Empty)
        {
            return null;
        }

        return !seriesChapterIds.Contains(chapterId.Value)
            ? "Chapter must belong to a book in this series."
            : null;
    }

    public static PlotThread CreateThread(Guid userId, Guid seriesId, string title, int sortOrder, DateTimeOffset now, Guid? bookId = null)
    {
        var validation = ValidateThread(title);
        if (validation is not null)
        {
            throw new ArgumentException(validation);
        }

        return new PlotThread
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            SeriesId = seriesId,
            Title = TitleRules.Normalise(title),
            BookId = NormaliseId(bookId),
            SortOrder = sortOrder,
            CreatedAt = now,
            UpdatedAt = now,
        };
    }

    public static PlotCard CreateCard(
        Guid userId,
        Guid seriesId,
        Guid threadId,
        string title,
        string? body,
        Guid? chapterId,
        int sortOrder,
        DateTimeOffset now,
        Guid? bookId = null)
    {
        var validation = ValidateCard(title, body);
        if (validation is not null)
        {
            throw new ArgumentException(validation);
        }

        return new PlotCard
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            SeriesId = seriesId,
            ThreadId = threadId,
            Title = TitleRules.Normalise(title),
            Body = (body ?? "").Trim(),
            ChapterId = NormaliseId(chapterId),
            BookId = NormaliseId(bookId),
            SortOrder = sortOrder,
            CreatedAt = now,
            UpdatedAt = now,
        };
    }

    public static Guid? NormaliseId(Guid? id) =>
        id.HasValue && id.Value != Guid.Empty ? id.Value : null;

    /// <summary>
    /// Alias for <see cref="NormaliseId"/> — treats empty GUID as null.
    /// </summary>
    public static Guid? NormaliseChapterId(Guid? chapterId) => NormaliseId(chapterId);

    public static string? ValidateBookLink(Guid? bookId, IReadOnlySet<Guid> seriesBookIds)
    {
        if (bookId is null || bookId == Guid.Empty)
        {
            return null;
        }

        return !seriesBookIds.Contains(bookId.Value)
            ? "Book must belong to this series."
            : null;
    }

    /// <summary>
    /// When a chapter is chosen, the book is that chapter's book. Otherwise book is optional (spine level).
    /// </summary>
    public static (Guid? ChapterId, Guid? BookId) ResolvePlacement(Guid? chapterId, Guid? bookId, Guid? chapterBookId)
    {
        chapterId = NormaliseId(chapterId);
        bookId = NormaliseId(bookId);

        if (chapterId is not null)
        {
            return (chapterId, chapterBookId ?? bookId);
        }

        return (null, bookId);
    }

    /// <summary>
    /// Validates chapter/book placement when editing an existing thread.
    /// </summary>
    public static string? ValidatePlacement(
        Guid? chapterId,
        Guid? bookId,
        Guid? chapterBookId,
        Guid? threadBookId)
    {
        if (chapterId is not null && chapterBookId is null)
        {
            return "Chapter must belong to a book in this series.";
        }

        if (chapterId is not null && bookId is not null && bookId != chapterBookId)
        {
            return "Chapter must belong to the chosen book.";
        }

        if (threadBookId is not null)
        {
            var effectiveBook = chapterBookId ?? bookId;
            if (effectiveBook is not null && effectiveBook != threadBookId)
            {
                return "This plot line belongs to another book.";
            }
        }

        return null;
    }

    /// <summary>
    /// Book id cards on this thread must carry: thread's book, or the grid's selected book.
    /// </summary>
    public static Guid? BoundBookId(Guid? threadBookId, Guid? bookId)
    {
        var thread = NormaliseId(threadBookId);
        return thread ?? NormaliseId(bookId);
    }

    /// <summary>
    /// True when the plot line has no book, the card has no book, or the card's <see cref="PlotCard.BookId"/> matches the plot line's book.
    /// </summary>
    public static bool CardFitsThreadBook(Guid? cardBookId, Guid? threadBookId)
    {
        var bound = NormaliseId(threadBookId);
        if (bound is null)
        {
            return true;
        }

        var book = NormaliseId(cardBookId);
        return book is null || book == bound;
    }

    /// <summary>
    /// Strips book/series-column and chapter links that belong to another book than the plot line.
    /// </summary>
    public static PlotCard ConstrainCardToThreadBook(PlotCard card, Guid? threadBookId, DateTimeOffset now)
    {
        if (CardFitsThreadBook(card.BookId, threadBookId))
        {
            return card;
        }

        var bound = BoundBookId(threadBookId, null);
        return new PlotCard
        {
            Id = card.Id,
            UserId = card.UserId,
            SeriesId = card.SeriesId,
            ThreadId = card.ThreadId,
            Title = card.Title,
            Body = card.Body,
            ChapterId = null,
            BookId = bound,
            SortOrder = card.SortOrder,
            CreatedAt = card.CreatedAt,
            UpdatedAt = now,
        };
    }

    /// <summary>
    /// True when the card belongs on the series spine (column 0), not in a book column.
    /// </summary>
    public static bool IsUnplaced(PlotCard card) =>
        NormaliseId(card.BookId) is null && NormaliseId(card.ChapterId) is null;

    /// <summary>
    /// Threads on the grid: series-wide threads plus threads for the chosen book when selected.
    /// </summary>
    public static IReadOnlyList<PlotThread> VisibleThreads(
        IEnumerable<PlotThread> threads,
        Guid? bookId)
    {
        return OrderedThreads(
            threads.Where(thread =>
                thread.BookId is null
                || (bookId is not null && thread.BookId == bookId)));
    }

    public static IReadOnlyList<PlotCard> InSeriesColumn(IEnumerable<PlotCard> cards, Guid threadId, Guid? bookId) =>
        ForThread(cards, threadId)
            .Where(card => bookId is not null ? card.BookId == bookId : IsUnplaced(card))
            .ToList();

    /// <summary>
    /// Cards in a book column for one thread. With a chapter: that chapter only.
    /// Without a chapter: cards with no chapter that are attached to that book or to no book.
    /// </summary>
    public static IReadOnlyList<PlotCard> InBookColumn(
        IEnumerable<PlotCard> cards,
        Guid threadId,
        Guid bookId,
        Guid? chapterId) =>
        ForThread(cards, threadId)
            .Where(card =>
                chapterId is not null
                    ? card.ChapterId == chapterId
                    : card.ChapterId is null && (card.BookId is null || card.BookId == bookId))
            .ToList();

    public static IReadOnlyList<PlotCard> ForThread(IEnumerable<PlotCard> cards, Guid threadId) =>
        cards
            .Where(c => c.ThreadId == threadId)
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.CreatedAt)
            .ThenBy(c => c.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static IReadOnlyList<PlotThread> OrderedThreads(IEnumerable<PlotThread> threads) =>
        threads
            .OrderBy(t => t.SortOrder)
            .ThenBy(t => t.CreatedAt)
            .ThenBy(t => t.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static IReadOnlyList<PlotThreadDto> VisibleThreadDtos(
        IEnumerable<PlotThreadDto> threads,
        Guid? bookId) =>
        threads
            .Where(thread =>
                thread.BookId is null
                || (bookId is not null && thread.BookId == bookId))
            .OrderBy(thread => thread.SortOrder)
            .ThenBy(thread => thread.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static IReadOnlyList<PlotCard> SpineOf(IEnumerable<PlotCard> cards, Guid threadId) =>
        ForThread(cards, threadId)
            .Where(c => c.ChapterId is null)
            .ToList();

    /// <summary>
    /// Cards not linked to any chapter.
    /// </summary>
    public static IReadOnlyList<PlotCardDto> SpineCards(IEnumerable<PlotCardDto> cards) =>
        cards
            .Where(card => card.ChapterId is null)
            .OrderBy(card => card.SortOrder)
            .ThenBy(card => card.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Cards in the static series column for one selected book.
    /// </summary>
    public static IReadOnlyList<PlotCardDto> CardsInSeriesColumn(IEnumerable<PlotCardDto> cards, Guid? bookId) =>
        cards
            .Where(card => bookId is not null ? card.BookId == bookId : IsUnplaced(card))
            .OrderBy(card => card.SortOrder)
            .ThenBy(card => card.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Cards for a thread in one book column: chapter cells when a chapter is selected,
    /// otherwise cards with no chapter that are assigned to this book or to no book.
    /// </summary>
    public static IReadOnlyList<PlotCardDto> CardsInBookColumn(
        IEnumerable<PlotCardDto> cards,
        Guid bookId,
        Guid? chapterId) =>
        cards
            .Where(card =>
                chapterId is not null
                    ? card.ChapterId == chapterId
                    : card.ChapterId is null && (card.BookId is null || card.BookId == bookId))
            .OrderBy(card => card.SortOrder)
            .ThenBy(card => card.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static bool IsUnplaced(PlotCardDto card) =>
        NormaliseId(card.BookId) is null && NormaliseId(card.ChapterId) is null;
}
