/*
 * Builds and enforces an author-chosen boundary of books, chapters and optional passage spans
 * inside one series. ValidateAsync checks a requested set against the library and the grant.
 * Intersect narrows a validated scope and may add passage ranges. AllowsEvidence filters analysis
 * evidence against the result, and ValidateMembershipAsync repeats the first check later on the
 * stored sets.
 */
namespace Belretor.Core.Library;

/// <summary>
/// A span of one chapter's text; Within treats it as the half-open interval from Offset to Offset +
/// Length.
/// </summary>
public sealed record ContinuitySourceRange(Guid ChapterId, int Offset, int Length);

/// <summary>An author-chosen source boundary, validated against the library it was captured from.</summary>
public sealed class ContinuitySearchScope
{
    /// <summary>
    /// Private, so instances come only from ValidateAsync or Intersect.
    /// </summary>
    private ContinuitySearchScope(LocalKnowledgeGrant grant, IReadOnlyList<Guid> bookIds, IReadOnlyList<Guid> chapterIds,
        IReadOnlyList<ContinuitySourceRange> passageRanges, bool includeSeriesReferences)
    {
        Grant = grant;
        BookIds = bookIds;
        ChapterIds = chapterIds;
        PassageRanges = passageRanges;
        IncludeSeriesReferences = includeSeriesReferences;
    }

    public LocalKnowledgeGrant Grant { get; }
    public IReadOnlyList<Guid> BookIds { get; }
    public IReadOnlyList<Guid> ChapterIds { get; }
    public IReadOnlyList<ContinuitySourceRange> PassageRanges { get; }
    public bool IncludeSeriesReferences { get; }
    public bool HasPassageRestrictions => PassageRanges.Count > 0;

    /// <summary>Null books or chapters mean all of the series or of the chosen books; a metadata scope names none.</summary>
    public static async Task<ContinuitySearchScope> ValidateAsync(ILocalLibrary library, LocalKnowledgeGrant grant,
        IReadOnlyList<Guid>? bookIds, IReadOnlyList<Guid>? chapterIds, bool includeSeriesReferences,
        CancellationToken ct = default, bool metadataOnly = false)
    {
        if (library.Info.Id != grant.LibraryId) throw new InvalidDataException("The context belongs to another library.");
        var seriesBooks = (await library.ListBooksAsync(ct).ConfigureAwait(false)).Where(b => b.SeriesId == grant.SeriesId).Select(b => b.Id).ToArray();
        var books = (bookIds ?? seriesBooks).Distinct().ToArray();
        // For a metadata scope both lists must come out empty. That takes an explicit empty book
        // list, since a null one expands to the series' books, and a non-null, empty chapter list.
        // Otherwise at least one book must remain after de-duplication.
        if (metadataOnly ? books.Length != 0 || chapterIds is not { Count: 0 } : books.Length == 0)
            throw new InvalidDataException("Choose at least one book from this series.");
        if (books.Any(b => !seriesBooks.Contains(b))) throw new InvalidDataException("A chosen book is not in this series.");
        var owned = new List<Guid>();
        // owned holds the chapter IDs of the chosen books only, and chosen chapters are checked
        // against it.
        foreach (var book in books) owned.AddRange((await library.ListChaptersAsync(book, ct).ConfigureAwait(false)).Select(c => c.Id));
        var chapters = (chapterIds ?? owned).Distinct().ToArray();
        if (chapters.Any(c => !owned.Contains(c))) throw new InvalidDataException("A chosen chapter is not in the chosen books.");
        // A validated scope starts with no passage ranges; only Intersect adds them.
        return new(grant, books, chapters, [], includeSeriesReferences);
    }

    /// <summary>Throws when a chosen book or chapter has moved out of this boundary since it was captured.</summary>
    public Task ValidateMembershipAsync(ILocalLibrary library, CancellationToken ct = default) =>
        ValidateAsync(library, Grant, BookIds, ChapterIds, IncludeSeriesReferences, ct, BookIds.Count == 0);

    public bool Allows(LocalKnowledgeProjection projection) => AllowsEvidence(projection.Evidence);

    /// <summary>
    /// Each item needs three things: its chapter in ChapterIds, a grant source pairing that chapter
    /// with one of BookIds, and, when ranges exist, a quote span inside one of them. An empty list
    /// passes, since All holds when there are no items.
    /// </summary>
    public bool AllowsEvidence(IReadOnlyList<LocalAnalysisEvidence> evidence) => evidence.All(e =>
        ChapterIds.Contains(e.ChapterId) && Grant.Sources.Any(s => s.ChapterId == e.ChapterId && BookIds.Contains(s.BookId))
        && (!HasPassageRestrictions || PassageRanges.Any(r => Within(r, e.ChapterId, e.Offset, e.Quote.Length))));

    /// <summary>Narrows the boundary; passages must lie inside it.</summary>
    public ContinuitySearchScope Intersect(IReadOnlyList<Guid> bookIds, IReadOnlyList<Guid> chapterIds, IReadOnlyList<ContinuitySourceRange> ranges)
    {
        var chapters = ChapterIds.Intersect(chapterIds).ToArray();
        // Each new range must be non-empty, start at zero or later, and sit in a chapter the
        // intersection keeps. If the scope already has ranges, it must also lie inside one of
        // them, so narrowing never widens the boundary.
        if (ranges.Any(r => r is null || r.Offset < 0 || r.Length < 1 || !chapters.Contains(r.ChapterId)
            || HasPassageRestrictions && !PassageRanges.Any(p => Within(p, r.ChapterId, r.Offset, r.Length))))
            throw new InvalidDataException("The passage lies outside the captured author context.");
        // With no new ranges, the current ones carry over unchanged.
        return new(Grant, [.. BookIds.Intersect(bookIds)], chapters, ranges.Count == 0 ? PassageRanges : [.. ranges], IncludeSeriesReferences);
    }

    /// <summary>
    /// Sums are taken as long, so a large offset plus length cannot overflow int. Example: a range
    /// at 100 with length 50 ends at 150. Evidence at 120 with length 30 also ends at 150 and fits;
    /// with length 31 it ends at 151 and does not.
    /// </summary>
    private static bool Within(ContinuitySourceRange range, Guid chapter, int offset, int length) =>
        range.ChapterId == chapter && offset >= range.Offset && (long)offset + length <= (long)range.Offset + range.Length;
}
