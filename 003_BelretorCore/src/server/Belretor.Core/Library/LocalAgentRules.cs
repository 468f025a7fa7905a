/*
 * Checks a captured agent conversation turn against fixed structural limits and throws
 * InvalidDataException, with a message naming the failing category, at the first group of rules
 * that fails. Validate runs its checks in a fixed order: source presence, context and scope
 * validation, input provenance, the attached context, identity, core fields, report links, the
 * manuscript proposal, chapter edits, and finally each reference proposal against the selected
 * passage. Two helpers compare stored reference entries, one for exact content equality and one
 * for shared names.
 */
namespace Belretor.Core.Library;

using System.Text.Json;
using System.Text.Json.Serialization;

public static class LocalAgentRules
{
    public static void Validate(LocalAgentTurn turn)
    {
        // A turn needs at least one of Context or Scope; Scope is validated with the context
        // passed in, which may be null.
        if (turn == null || turn.Context == null && turn.Scope == null)
            throw new InvalidDataException("The conversation is missing its source.");
        if (turn.Context != null)
            turn.Context.Validate();
        turn.Scope?.Validate(turn.Context);
        string? inputFingerprint = turn.InputFingerprint;
        // A fingerprint is accepted only alongside a conversation id and must be exactly 64 hex
        // digits; Uri.IsHexDigit accepts upper and lower case.
        if (inputFingerprint != null && (turn.ConversationId == null ||
            inputFingerprint.Length != 64 || inputFingerprint.Any(c => !Uri.IsHexDigit(c))))
            throw new InvalidDataException("The conversation input provenance is invalid.");
        LocalAgentContextAttachment? attachment = turn.AttachedContext;
        if (attachment is not null &&
            (attachment.Kind is not ("reference" or "finding") || attachment.Id == Guid.Empty ||
             string.IsNullOrWhiteSpace(attachment.Title) || attachment.Title.Length > 240 ||
             attachment.Title.Any(char.IsControl) || attachment.Excerpt is null ||
             attachment.Excerpt.Length > 1200 || attachment.Fingerprint is null ||
             attachment.Fingerprint.Length != 64 ||
             attachment.Fingerprint.Any(c => !Uri.IsHexDigit(c))))
            throw new InvalidDataException("The saved context attachment is invalid.");
        // A null ConversationId passes here; only an explicit empty Guid is rejected.
        if (turn.ConversationId == Guid.Empty)
            throw new InvalidDataException("The conversation identity is invalid.");
        // The null-entry check comes before the Distinct projection, so short-circuiting means
        // p.Id is never read from a null proposal.
        if (turn.Id == Guid.Empty ||
            turn.CreatedAt == default ||
            turn.Question == null ||
            turn.Question.Length > 8000 ||
            turn.Reply == null ||
            turn.Reply.Length > 131072 ||
            turn.Proposals == null ||
            turn.Proposals.Count > 12 ||
            turn.Action is not ("ask" or "extract-character" or "update-character" or "extract-place" or "extract-event" or "extract-lore" or "update-lore") ||
            turn.State is not ("running" or "complete" or "failed" or "interrupted") ||
            turn.Proposals.Any(p => p == null) ||
            turn.Proposals.Select(p => p.Id).Distinct().Count() != turn.Proposals.Count)
            throw new InvalidDataException("The conversation format is invalid.");
        // Distinct uses the link type's default equality to reject duplicates, and each link must
        // name the book taken from EffectiveScope, so a link to another book fails.
        IReadOnlyList<LocalAgentReportLink>? reportLinks = turn.ReportLinks;
        if (reportLinks != null &&
            (reportLinks.Count > 4 ||
             reportLinks.Distinct().Count() != reportLinks.Count ||
             reportLinks.Any(link => link is null ||
               link.Kind is not ("review" or "pulse") ||
               link.BookId == Guid.Empty ||
               link.BookId != turn.EffectiveScope.BookId ||
               link.RunId == Guid.Empty)))
            throw new InvalidDataException("A report link must belong to the captured book.");
        LocalManuscriptProposal? manuscriptProposal = turn.ManuscriptProposal;
        // With Append set, the proposal is a chapter continuation: it needs a whole-chapter
        // context with a non-blank body and a non-blank replacement of at most 8000 characters.
        // Without Append, it is a passage edit, and the context must not be the whole chapter.
        // Both forms need a completed ask turn, a positive context length and a replacement of at
        // most 131072 characters.
        if (manuscriptProposal is not null &&
            (turn.Action != "ask" || turn.State != "complete" || turn.Context == null ||
             (manuscriptProposal.Append
                 ? !turn.Context.WholeChapter ||
                     string.IsNullOrWhiteSpace(turn.Context.Body) ||
                     string.IsNullOrWhiteSpace(manuscriptProposal.Replacement) ||
                     manuscriptProposal.Replacement.Length > 8000
                 : turn.Context.WholeChapter) ||
             turn.Context.Length <= 0 ||
             manuscriptProposal.Id == Guid.Empty ||
             manuscriptProposal.Replacement == null ||
             manuscriptProposal.Replacement.Length > 131072 ||
             manuscriptProposal.State is not ("pending" or "accepted" or "dismissed")))
            throw new InvalidDataException("A manuscript proposal must refer to a completed passage edit or bounded chapter continuation.");
        IReadOnlyList<LocalChapterEditProposal>? chapterEdits = turn.ChapterEdits;
        // Chapter edits rule out both a manuscript proposal and a passage context. They need a
        // book scope with a non-empty BookId and 1 to 24 edits, with unique ids and unique chapter
        // ids, so each chapter is previewed only once.
        if (chapterEdits != null &&
            (turn.Action != "ask" || turn.State != "complete" ||
             turn.ManuscriptProposal != null || turn.Context != null ||
             turn.Scope is not { Kind: "book", BookId: { } scopedBook } ||
             scopedBook == Guid.Empty ||
             chapterEdits.Count is < 1 or > 24 ||
             chapterEdits.Select(edit => edit.Id).Distinct().Count() != chapterEdits.Count ||
             chapterEdits.Select(edit => edit.ChapterId).Distinct().Count() != chapterEdits.Count))
            throw new InvalidDataException("Chapter previews belong to one completed book edit.");
        if (chapterEdits != null)
        {
            foreach (LocalChapterEditProposal edit in chapterEdits)
            {
                // Each edit must actually change the text: Original and Replacement must differ,
                // and each must be 1 to 120000 characters long.
                if (edit is null ||
                    edit.Id == Guid.Empty || edit.ChapterId == Guid.Empty ||
                    string.IsNullOrWhiteSpace(edit.ChapterTitle) || edit.ChapterTitle.Length > 240 ||
                    edit.ChapterTitle.Any(char.IsControl) ||
                    edit.Original is null || edit.Replacement is null ||
                    edit.Original == edit.Replacement ||
                    edit.Original.Length is < 1 or > 120_000 ||
                    edit.Replacement.Length is < 1 or > 120_000 ||
                    edit.State is not ("pending" or "accepted" or "dismissed"))
                    throw new InvalidDataException("A chapter preview is invalid.");
            }
        }
        foreach (LocalReferenceProposal proposal in turn.Proposals)
        {
            // Every proposal needs a Context whose Passage contains the Quote verbatim under
            // ordinal comparison, so proposals without a context always fail. A TargetId marks an
            // update and needs ExpectedRevision above zero; no target means a new entry with
            // revision 0. For non-ask actions, the update- prefix must match whether a target is
            // present, and the entry type must fit the action: for example, update-lore allows
            // place or lore but not character. A snapshot must match the target's id, series, type
            // and revision. The accepted state and AcceptedEntryId must be set together.
            if (proposal.Id == Guid.Empty ||
                proposal.EntryType is not ("character" or "place" or "lore") ||
                string.IsNullOrWhiteSpace(proposal.Title) ||
                proposal.Title.Length > 240 ||
                proposal.Title.Any(char.IsControl) ||
                proposal.BodyMarkdown == null ||
                proposal.BodyMarkdown.Length > 32000 ||
                proposal.Aliases == null ||
                proposal.Aliases.Length > 4000 ||
                turn.Context == null ||
                string.IsNullOrWhiteSpace(proposal.Quote) ||
                !turn.Context.Passage.Contains(proposal.Quote, StringComparison.Ordinal) ||
                proposal.State is not ("pending" or "accepted" or "dismissed") ||
                proposal.TargetId == Guid.Empty ||
                (proposal.TargetId != null ? proposal.ExpectedRevision <= 0 : proposal.ExpectedRevision != 0) ||
                turn.Action != "ask" &&
                    turn.Action.StartsWith("update-", StringComparison.Ordinal) != (proposal.TargetId != null) ||
                turn.Action is ("extract-character" or "update-character") && proposal.EntryType != "character" ||
                turn.Action == "extract-place" && proposal.EntryType != "place" ||
                turn.Action is ("extract-event" or "extract-lore") && proposal.EntryType != "lore" ||
                turn.Action == "update-lore" && proposal.EntryType == "character" ||
                proposal.TargetSnapshot is { } target &&
                 (target.Id != proposal.TargetId || target.SeriesId != turn.Context.SeriesId ||
                  target.EntryType != proposal.EntryType || target.Revision != proposal.ExpectedRevision ||
                  target.BodyMarkdown == null || target.Aliases == null) ||
                proposal.State == "accepted" != (proposal.AcceptedEntryId != null))
                throw new InvalidDataException("A reference proposal is invalid or its evidence is absent from the selected passage.");
        }
    }

    /// <summary>
    /// Compares field by field; the strings use ordinal, case-sensitive equality.
    /// </summary>
    public static bool SameReferenceContent(LocalBibleEntry left, LocalBibleEntry right) =>
        left.Id == right.Id && left.SeriesId == right.SeriesId && left.EntryType == right.EntryType &&
        left.Title == right.Title && left.BodyMarkdown == right.BodyMarkdown && left.Aliases == right.Aliases;

    public static bool NamesOverlap(string title, string aliases, LocalBibleEntry existing)
    {
        // Splits aliases on commas, semicolons and line breaks, puts the title first, then trims
        // each name and drops blanks. For example, title "Ana" with aliases "Anna; the Queen"
        // yields Ana, Anna and the Queen.
        static IEnumerable<string> Names(string name, string other) =>
            other.Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries)
                .Prepend(name)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0);
        // One shared name is enough, ignoring case, so "anna" in an existing title overlaps the
        // alias "Anna".
        return Names(title, aliases).Intersect(Names(existing.Title, existing.Aliases), StringComparer.OrdinalIgnoreCase).Any();
    }
}
