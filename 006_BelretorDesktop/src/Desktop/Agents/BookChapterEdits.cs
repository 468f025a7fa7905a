/*
 * Turns an author's whole-book edit request into per-chapter preview proposals. TryCompose
 * recognises such a request with keyword regexes, either directly or as a follow-up that widens an
 * earlier edit. CollectAsync walks the book's chapters in order and sends a separate agent request
 * for each eligible chapter. It gathers the revised texts as pending proposals, with notes about
 * skipped chapters, and writes nothing to the library.
 */
using System.Text.RegularExpressions;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Agents;

public static partial class BookChapterEdits
{
    /// <summary>
    /// Empty and over-long chapters do not count toward this cap.
    /// </summary>
    public const int MaximumChapters = 24;

    /// <summary>
    /// Example: previous "remove blank lines in this chapter", latest "do the same across the
    /// book". Anaphora matches "do the same" and WholeBook matches "across the book", so the
    /// instruction becomes the previous question.
    /// </summary>
    public static bool TryCompose(string latest, string previousQuestion, out string instruction)
    {
        instruction = "";
        if (string.IsNullOrWhiteSpace(latest) || latest.Length > 8000) return false;
        if (IsBookManuscriptEdit(latest)) { instruction = latest.Trim(); return true; }
        if (previousQuestion is { Length: > 0 and <= 8000 } previous && IsExplicitEdit(previous)
            && IsScopeWidening(latest))
        { instruction = previous.Trim(); return true; }
        return false;
    }

    public static async Task<AgentReply> CollectAsync(ILocalLibrary library, IAgentRunService runner, AgentHarness harness,
        string path, AgentWritingRequest request, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        if (request.Scope is not { Kind: "book", BookId: { } bookId }
            || request.BookEditInstruction is not { Length: > 0 and <= 8000 } instruction)
            throw new InvalidDataException("A book edit needs the book.");
        var chapters = (await library.ListChaptersAsync(bookId, cancellationToken)).OrderBy(chapter => chapter.SortOrder)
            .ThenBy(chapter => chapter.Id).ToArray();
        // Captured hashes must cover exactly the book's current chapter ids, so an added or
        // removed chapter aborts the collection.
        if (request.SourceHashes.Count > 0 && !request.SourceHashes.Keys.Order().SequenceEqual(chapters.Select(chapter => chapter.Id).Order()))
            throw new InvalidDataException("Captured source identities differ from the allowed chapter list.");
        var proposals = new List<LocalChapterEditProposal>();
        var notes = new List<string>();
        var offered = 0;
        foreach (var summary in chapters)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var chapter = await library.ReadChapterAsync(summary.Id, cancellationToken);
            // A chapter without a captured hash is not checked; a changed content hash aborts
            // everything.
            if (request.SourceHashes.TryGetValue(chapter.Id, out var source) && source != chapter.ContentHash)
                throw new InvalidDataException("The chapter changed after the request was prepared.");
            if (string.IsNullOrWhiteSpace(chapter.BodyMarkdown)) { notes.Add(L10n.F("{0} has no saved text, so there is no preview.", chapter.Title)); continue; }
            // Empty chapters are skipped before this check, so they never trigger the truncation
            // note. The first non-empty chapter past the cap stops the loop even if it is
            // over-long.
            if (offered >= MaximumChapters) { notes.Add(L10n.F("This preview includes the first {0} chapters. Ask again for the rest.", MaximumChapters)); break; }
            if (chapter.BodyMarkdown.Length > 120000) { notes.Add(L10n.F("{0} is too long to preview in one pass.", chapter.Title)); continue; }
            ++offered;
            progress?.Report(L10n.F("Preparing a preview for {0}…", chapter.Title));
            // Each request selects the whole chapter body, from 0 to its length, and confines the
            // agent to this one book and chapter.
            var single = new AgentWritingRequest(chapter.Id, chapter.Title, chapter.BodyMarkdown, 0, chapter.BodyMarkdown.Length,
                ChapterQuestion(instruction)) { WritingPreferences = request.WritingPreferences, SeriesGuidance = request.SeriesGuidance,
                ModelId = request.ModelId, ExplicitDraftInput = true, AllowedBookIds = [chapter.BookId], AllowedChapterIds = [chapter.Id] };
            var revised = (await runner.RunAsync(harness, path, single, cancellationToken)).Replacement;
            // An empty or unchanged replacement means no change. Only a differing result within
            // 120000 characters becomes a proposal holding both texts.
            if (string.IsNullOrWhiteSpace(revised) || revised == chapter.BodyMarkdown)
                notes.Add(L10n.F("{0}: no revised chapter was returned, so nothing is offered for it.", chapter.Title));
            else if (revised.Length > 120000) notes.Add(L10n.F("{0} is too long to preview in one pass.", chapter.Title));
            else proposals.Add(new LocalChapterEditProposal(Guid.NewGuid(), chapter.Id, chapter.Title, chapter.BodyMarkdown, revised, "pending"));
        }
        var answer = proposals.Count == 0
            ? L10n.T("No chapter needs a change for that request. The manuscript is unchanged.")
            : L10n.T("Preview only. Nothing is written until you apply a chapter.");
        if (notes.Count > 0) answer += "\n" + string.Join("\n", notes);
        progress?.Report(answer);
        return new AgentReply(answer) { ChapterEdits = proposals.Count == 0 ? null : proposals };
    }

    /// <summary>
    /// The guidance precedes the instruction, so the agent returns null or a complete revised
    /// chapter.
    /// </summary>
    internal static string ChapterQuestion(string instruction) =>
        "Edit only the selected chapter. The author applies the result; do not write the manuscript yourself. "
        + "Other chapters are separate previews, so do not refuse because the rest of the book is not in this request. "
        + "If this chapter already matches the request, replacement must be null. Otherwise replacement is "
        + "the complete revised chapter, not a diff.\n" + instruction;

    private static bool IsBookManuscriptEdit(string text) => IsExplicitEdit(text) && MentionsWholeBook(text);

    /// <summary>
    /// "fix typos in every chapter" passes, while "review and fix the prose" fails because review
    /// matches AnalysisRequest.
    /// </summary>
    private static bool IsExplicitEdit(string text) => EditVerb().IsMatch(text) && ManuscriptObject().IsMatch(text) && !AnalysisRequest().IsMatch(text);
    private static bool MentionsWholeBook(string text) => WholeBook().IsMatch(text);

    private static bool IsScopeWidening(string text) => Anaphora().IsMatch(text) && MentionsWholeBook(text);

    [GeneratedRegex(@"\b(remove|delete|strip|cut|replace|rewrite|rephrase|proofread|correct|fix|clean|tighten|shorten)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex EditVerb();
    [GeneratedRegex(@"\b(empty lines?|blank lines?|line breaks?|paragraphs?|chapters?|passages?|sentences?|prose|drafts?|wording|typos?|dialogue|text)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ManuscriptObject();
    [GeneratedRegex(@"\b(review|analyse|analyze|extract|pulse)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AnalysisRequest();
    /// <summary>
    /// The bare phrase "this book" also counts, so "fix typos in this book" is a whole-book edit.
    /// </summary>
    [GeneratedRegex(@"\b(all|every|each)\s+chapters?\b|\b(whole|entire)\s+book\b|\ball of (?:the |this |my )?book\b|\bacross the book\b|\bthroughout the book\b|\brest of the book\b|\bthis book\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WholeBook();
    [GeneratedRegex(@"\b(?:do|does|did)\s+(?:it|that|this|the same)\b|\bthe same\b|\bapply (?:it|that|this)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Anaphora();
}
