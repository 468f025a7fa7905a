using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Belretor.Domain;

/// <summary>Entity kinds the canon model understands.</summary>
public static partial class CanonEntityTypes
{
    public const string Character = "character";
    public const string Location = "location";
    public const string Organisation = "organisation";
    public const string Object = "object";
    public const string Event = "event";
    /// <summary>Recognised but with no Story Bible section of its own.</summary>
    public const string Custom = "custom";

    /// <summary>Display order: people first, then the world they stand in.</summary>
    public static readonly IReadOnlyList<string> Ordered =
    [
        Character, Location, Organisation, Object, Event, Custom
    ];

    /// <summary>The same kinds as a set, for validating what comes back from a model.</summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(Ordered, StringComparer.Ordinal);

    /// <summary>True when <paramref name="value"/> is a kind Belretor recognises.</summary>
    public static bool IsValid(string? value) => !string.IsNullOrWhiteSpace(value) && All.Contains(value);

    /// <summary>Plain label for a kind, used in the canon explorer and warnings.</summary>
    public static string Label(string type) => type switch
    {
        Character => "Character",
        Location => "Place",
        Organisation => "Organisation",
        Object => "Object",
        Event => "Event",
        Custom => "Other",
        _ => type ?? ""
    };

    /// <summary>Joining words inside a multi-word name.</summary>
    private static readonly HashSet<string> NameJoiner = new(StringComparer.OrdinalIgnoreCase)
    {
        "of", "the", "and", "de", "da", "van", "von", "del", "di", "la", "le"
    };

    /// <summary>The Bible section an entity promotes into, or null when there is none.
    /// There is a clear sheet for people and for places; the rest has none.</summary>
    public static string? BibleType(string type) => type switch
    {
        Character => "character",
        Location => "place",
        _ => null
    };

    /// <summary>Only a character can give a point of view, and only one that has a
    /// bible entry or is the subject of a fact.</summary>
    public static bool CanHavePointOfView(string type, Guid? bibleEntryId, bool subjectOfAFact) =>
        type == Character && (bibleEntryId.HasValue || subjectOfAFact);

    /// <summary>Whether a name could be a person. A person's name is one to six
    /// space-separated tokens, each a joining word, a lone capital initial or a name
    /// token, with at least one name token: "Ada", "Lady Ada", "Ada of Nine Gulls",
    /// "Jean-Luc", "O'Brien".</summary>
    public static bool IsPerson(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var words = name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words.Length > 6) return false;
        var people = 0;
        foreach (var word in words)
        {
            if (NameJoiner.Contains(word)) continue;
            var token = word.Trim('.');
            // A lone initial is allowed but does not count as a name: "H. Holt".
            if (token.Length == 1 && char.IsLetter(token[0]) && char.IsUpper(token[0])) continue;
            if (!IsPersonToken(token)) return false;
            people++;
        }
        return people > 0;
    }
}

/// <summary>Fact lifecycle. Only confirmed facts shape later review and chat.</summary>
public static class CanonFactStatuses
{
    /// <summary>Seen in the text by the extractor; not reviewed yet.</summary>
    public const string Observed = "observed";
    /// <summary>The extractor's reading; not reviewed yet.</summary>
    public const string Inferred = "inferred";
    /// <summary>A writer has confirmed it. The only status Belretor treats as settled.</summary>
    public const string Confirmed = "confirmed";
    /// <summary>A writer has rejected it.</summary>
    public const string Rejected = "rejected";

    /// <summary>Every valid status, for validating what comes back from a model.</summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(
        [Observed, Inferred, Confirmed, Rejected], StringComparer.Ordinal);

    /// <summary>True when <paramref name="value"/> is a recognised status.</summary>
    public static bool IsValid(string? value) => !string.IsNullOrWhiteSpace(value) && All.Contains(value);

    /// <summary>True for a status the extractor is allowed to write. A human verdict
    /// is never overwritten by a re-read.</summary>
    public static bool IsExtracted(string? value) => value is Observed or Inferred;

    /// <summary>Plain label for a status.</summary>
    public static string Label(string status) => status switch
    {
        Observed => "Observed",
        Inferred => "Inferred",
        Confirmed => "Confirmed",
        Rejected => "Rejected",
        _ => status ?? ""
    };
}

/// <summary>Why a fact is believed to be true. This is not the fact's status: a
/// confirmed claim can still be a claim about one character's view of the world.</summary>
public static class CanonTruthTypes
{
    /// <summary>The world's settled truth — what the book actually did.</summary>
    public const string World = "world";
    /// <summary>What a character believes.</summary>
    public const string Belief = "belief";
    /// <summary>What the reader is supposed to take from a passage — the implied claim
    /// its evidence points to, as opposed to the evidence itself.</summary>
    public const string Inference = "inference";

    public static readonly IReadOnlySet<string> All = new HashSet<string>(
        [World, Belief, Inference], StringComparer.Ordinal);

    public static bool IsValid(string? value) => !string.IsNullOrWhiteSpace(value) && All.Contains(value);

    /// <summary>An extracted guess is an inference; the rest is treated as the world's.</summary>
    public static string FromExtracted(bool inferred) => inferred ? Inference : World;
}

/// <summary>How a scene's analysis moves through its states.</summary>
public static class CanonSceneStatuses
{
    /// <summary>No analysis has been done or asked for.</summary>
    public const string None = "none";
    /// <summary>An extraction is queued or running.</summary>
    public const string Running = "running";
    /// <summary>The stored analysis matches the chapter's current body.</summary>
    public const string Complete = "complete";
    /// <summary>The chapter changed since the last analysis. Stored facts remain.</summary>
    public const string Stale = "stale";
    /// <summary>The last extraction did not finish. The draft was not changed.</summary>
    public const string Failed = "failed";

    /// <summary>The states we ever store. None never persists.</summary>
    public static readonly IReadOnlySet<string> Stored = new HashSet<string>(
        [Running, Complete, Stale, Failed], StringComparer.Ordinal);

    /// <summary>True for a state the database may hold.</summary>
    public static bool IsStored(string? value) => !string.IsNullOrWhiteSpace(value) && Stored.Contains(value);

    /// <summary>Plain label for a state.</summary>
    public static string Label(string status) => status switch
    {
        None => "Not analysed",
        Running => "Working…",
        Complete => "Up to date",
        Stale => "Chapter changed",
        Failed => "Couldn't finish",
        _ => status ?? ""
    };
}

/// <summary>The compare-and-set that decides whether a finished analysis may
/// overwrite the stored state.</summary>
public static class CanonRunClaim
{
    /// <summary>True when the run started from the seed, or from the run id the
    /// database holds.</summary>
    public static bool ShouldEnqueue(Guid startedId, Guid seedId, Guid? loadedId) =>
        startedId == seedId || startedId == loadedId;
}

/// <summary>How a single piece of evidence supports the fact it is attached to.
/// This is the distinction the chat needs to be restrained: only explicit evidence
/// licenses a flat statement.</summary>
public static class CanonEvidenceTypes
{
    /// <summary>The passage states the fact directly: narration plainly telling it.</summary>
    public const string Explicit = "explicit";
    /// <summary>The fact is spoken by a character. It may be truthful, false, lying or mistaken.</summary>
    public const string Dialogue = "dialogue";
    /// <summary>Nothing says it outright; it follows from what is there.</summary>
    public const string Inference = "inference";

    /// <summary>True when <paramref name="value"/> is a recognised evidence type.</summary>
    public static bool IsValid(string? value) =>
        value == Explicit || value == Dialogue || value == Inference;

    /// <summary>An inferred fact is an inference. Evidence holding a double quote is
    /// dialogue; the rest is stated in the narration.</summary>
    public static string FromFact(bool inferred, string evidence) =>
        inferred
            ? Inference
            : evidence.Contains('"', StringComparison.Ordinal) ? Dialogue : Explicit;
}

/// <summary>Pure rules for canon analysis, kept beside the model the extractor
/// produces so they can be proved without a database or a provider.</summary>
public static partial class CanonAnalysis
{
    public const string Version = "1";

    public const string PromptVersion = "4";

    public const string LiveProvider = "live";

    public const string FixtureProvider = "fixture";

    /// <summary>Maximum plain-text characters stored as a scene preview.</summary>
    public const int PreviewChars = 140;

    /// <summary>Longest evidence text the schema accepts back from a model.</summary>
    public const int EvidenceMaxChars = 800;

    /// <summary>Longest fact predicate the schema accepts back from a model.</summary>
    public const int PredicateMaxChars = 80;

    /// <summary>Longest fact value the schema accepts back from a model.</summary>
    public const int ValueMaxChars = 200;

    /// <summary>Most entities a single extraction may return and most that are stored.</summary>
    public const int EntityLimit = 24;

    /// <summary>Most facts a single extraction may return and most that are stored.</summary>
    public const int FactLimit = 24;

    /// <summary>Longest review query, in characters.</summary>
    public const int ReviewQueryChars = 2000;

    /// <summary>Plain preview for a scene body.</summary>
    public static string Preview(string? body)
    {
        var plain = Plain(body);
        return plain.Length <= PreviewChars
            ? plain
            : plain[..PreviewChars].TrimEnd() + "…";
    }

    /// <summary>Plain prose of a scene body: its tags removed, entities decoded and
    /// whitespace collapsed. This is a bounded cleanup, never a general HTML parser.</summary>
    public static string Plain(string? body)
    {
        var value = (body ?? "").Replace("\r\n", "\n", StringComparison.Ordinal);
        value = HtmlTag().Replace(value, " ");
        value = System.Net.WebUtility.HtmlDecode(value);
        return Whitespace().Replace(value, " ").Trim();
    }

    [GeneratedRegex(@"</?[a-zA-Z][^>]*>")]
    private static partial Regex HtmlTag();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}

/// <summary>Stable identity for a scene body, used to label honest stale state.</summary>
public static class CanonContentHash
{
    /// <summary>SHA-256 of the text's UTF-8 bytes, hex with no separators.</summary>
    public static string Compute(string? text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? "")));
}

/// <summary>Where a fact applies: the whole series, or one book.</summary>
public static class CanonFactScopes
{
    /// <summary>True for every book in the series.</summary>
    public const string Series = "series";
    /// <summary>True only for one book.</summary>
    public const string Book = "book";

    /// <summary>Every valid scope.</summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>([Series, Book], StringComparer.Ordinal);

    /// <summary>True when <paramref name="value"/> is a recognised scope.</summary>
    public static bool IsValid(string? value) => !string.IsNullOrWhiteSpace(value) && All.Contains(value);

    /// <summary>Plain label for a scope, in the words the writer sees.</summary>
    public static string Label(string scope) => scope == Book ? "This book only" : "The whole series";
}

/// <summary>How a fact is shown. The prose statement is what reads as a sentence; the
/// older fields are derived when it is absent.</summary>
public static class CanonFactDisplay
{
    /// <summary>How long a manual sentence may be.</summary>
    public const int StatementMaxChars = 500;

    /// <summary>The sentence to show for a fact. Prefers the stored statement; for a
    /// status fact with no statement it reads "Name: condition"; otherwise it names the
    /// object, then the value, then whatever is left, so there is never an empty card.</summary>
    public static string Sentence(string? statement, string subjectName, string predicate,
        string? objectName, string? value)
    {
        if (!string.IsNullOrWhiteSpace(statement)) return statement.Trim();
        if (predicate.Equals("status", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(value))
            return string.IsNullOrWhiteSpace(objectName) ? subjectName + ": " + value : $"{subjectName} — {objectName}: {value}";
        if (!string.IsNullOrWhiteSpace(objectName) && !string.IsNullOrWhiteSpace(value))
            return $"{subjectName} {predicate} {objectName}: {value}";
        if (!string.IsNullOrWhiteSpace(objectName)) return $"{subjectName} {predicate} {objectName}";
        if (!string.IsNullOrWhiteSpace(value)) return $"{subjectName} {predicate} {value}";
        return subjectName + " " + predicate;
    }
}

/// <summary>The pure rules behind editing a fact: what makes one saveable.</summary>
public static class CanonFactEdit
{
    /// <summary>The reason a fact cannot be saved as the writer gave it, or null when it
    /// can. The statement must be there and short enough, the scope must be one the
    /// canon understands, and "this book only" needs a chapter behind it.</summary>
    public static string? Validate(string? statement, string? scope, bool hasChapter)
    {
        var text = (statement ?? "").Trim();
        if (text.Length == 0) return CanonCopy.StatementRequired;
        if (text.Length > CanonFactDisplay.StatementMaxChars) return CanonCopy.StatementTooLong;
        if (!CanonFactScopes.IsValid(scope)) return CanonCopy.ScopeRequired;
        if (scope == CanonFactScopes.Book && !hasChapter) return CanonCopy.BookScopeNeedsChapter;
        return null;
    }
}

/// <summary>Fixed user-facing wording for canon analysis.</summary>
public static class CanonCopy
{
    public const string PageLede =
        "Facts from these chapters, with the passage each one came from.";
    /// <summary>The button that starts one extraction.</summary>
    public const string Analyse = "Analyse this chapter";
    /// <summary>Book-wide analysis.</summary>
    public const string AnalyseBook = "Analyse this book";
    /// <summary>Shown on a scene already analysed once.</summary>
    public const string Reanalyse = "Re-analyse";
    public const string ReanalyseBook = "Re-analyse changed chapters";
    public const string BookReadHint = "Reads new or changed text with nearby context. Unchanged passages are reused.";
    public const string EmptyChapter = "This chapter is empty.";
    public const string NoFacts = "No facts from this chapter yet.";
    public const string Confirm = "Confirm";
    public const string Reject = "Reject";
    /// <summary>Opens the edit form.</summary>
    public const string Edit = "Edit";
    /// <summary>The heading of the edit form.</summary>
    public const string EditTitle = "Edit this fact";
    /// <summary>The control that removes a fact.</summary>
    public const string Remove = "Remove";
    /// <summary>Saves the edit.</summary>
    public const string Save = "Save";
    /// <summary>What a writer is asked before a fact is removed.</summary>
    public const string RemoveConfirm = "Remove this fact? A later read of the chapter can bring it back.";
    /// <summary>The label over the editable sentence.</summary>
    public const string StatementLabel = "Sentence";
    /// <summary>The two places a fact can live, in the words the writer sees.</summary>
    public const string ScopeSeries = "The whole series";
    public const string ScopeBook = "This book only";
    /// <summary>The label over that choice.</summary>
    public const string ScopeLabel = "Applies to";
    /// <summary>What the choice means, shown beside it.</summary>
    public const string ScopeHint = "The whole series also shows on your other books. This book only stays here.";
    /// <summary>The section of facts taken from the *other* books of a series.</summary>
    public const string SeriesHeld = "From the other books";
    public const string SeriesHeldLede = "Facts found in the other books of this series.";
    public const string EntitiesLede = "Names found in this series. Existing bible sheets stay the source of truth.";
    public const string EntitiesEmpty = "No names yet. Analyse a chapter.";
    public const string EntitiesFilter = "Find a name";
    public const string EntitiesNone = "No names match.";
    public const string StatementRequired = "Write the fact before saving.";
    public const string StatementTooLong = "Keep a fact to 500 characters.";
    public const string ScopeRequired = "Choose the whole series or this book only.";
    public const string BookScopeNeedsChapter = "A fact needs a chapter in this book before it can be this book only.";
    /// <summary>The in-progress analysis line.</summary>
    public const string Working = "Reading this chapter…";
    /// <summary>Extraction failed. The draft text is untouched.</summary>
    public const string Failed = "Belretor could not read that chapter. The draft was not changed.";
    /// <summary>The queue already holds this scene.</summary>
    public const string Busy = "Belretor is already reading this chapter. Wait until it finishes. The draft was not changed.";
    /// <summary>The bounded queue is full.</summary>
    public const string QueueFull = "Belretor is busy. Try again in a moment. The draft was not changed.";
    /// <summary>Stored facts are still useful when the refresh could not run now.</summary>
    public const string ReviewUnavailable = "Belretor is not configured. Found facts are still available.";
    /// <summary>Shown where a fact is not confirmed.</summary>
    public const string InferredHint = "Inferred — not confirmed.";
    public const string ResetTitle = "Clear facts";
    public const string ResetLede =
        "Removes every fact Belretor found in your books, including ones you confirmed, and the memory Ask, Talk, and Review use from those facts. Your chapters stay. You can analyse them again.";
    /// <summary>The control that clears the series, and its confirmation.</summary>
    public const string ResetAction = "Clear facts";
    public const string ResetConfirm = "Clear every fact? This cannot be undone. Your chapters stay.";
    public const string ResetDone = "Facts cleared. Analyse a chapter when you want them back.";
    public const string AskTitle = "Ask about these facts";
    public const string AskLede = "Belretor answers from the facts already found, with the passage each one came from. This does not send the whole book.";
    public const string AskPlaceholder = "Who believes Leah is dead?";
    public const string AskSubmit = "Ask";
    public const string AskEmpty = "Analyse a chapter first, then ask.";
    public const string AskNone = "Nothing in the found facts answers that yet.";
    public const string AskWorking = "Looking through the found facts…";
    /// <summary>The fixed buckets, in the order they are shown.</summary>
    public const string LayerWorld = "In the world";
    public const string LayerBelief = "Believes";
    public const string LayerReader = "The reader knows";
    public const string LayerWithheld = "They do not know this yet";
    public const string KnowledgeTitle = "Who knows what";
    public const string KnowledgeLede = "World truth, what a person believes, and what the reader has been told stay separate.";
    /// <summary>The per-entity point-of-view control.</summary>
    public const string PovLabel = "Answer from this person's point of view";
    public const string PovAnyone = "No one in particular";
    /// <summary>The per-scene control.</summary>
    public const string SceneLabel = "Up to this chapter";
    public const string SceneAny = "The whole book";
    public const string WarningsTitle = "Possible clashes";
    public const string WarningsLede = "A clash is a candidate. You can dismiss it. An intentional reveal is not treated as a mistake.";
    public const string WarningsEmpty = "No open clashes.";
    public const string Dismiss = "Dismiss";
    public const string ThreadsTitle = "Open questions";
    public const string ThreadsLede = "Promises, mysteries, and goals still open. Nothing closes unless you mark it.";
    public const string ThreadsEmpty = "No open questions yet.";
    public const string Resolve = "Mark resolved";
    public const string ThreadReview = "Review open questions";
    public const string ThreadReviewLede = "A list of what is still open at the end of this book. The ending is not rewritten.";
    public const string ImpactTitle = "Chapters this change touches";
    public const string ImpactLede = "Later chapters that used this fact. The chapters are not edited.";
    public const string ImpactEmpty = "No later scenes rely on this fact yet.";
    public const string HistoryTitle = "Fact history";
    public const string HistoryLede = "When a confirmed fact changed.";
    public const string HistoryEmpty = "No confirmed facts have been changed yet.";
    public const string ExplorerTitle = "Facts for this series";
    public const string ExplorerLede = "People, what they know, open questions, clashes, and the history of confirmed facts. Confirm, reject, and dismiss stay with you.";
    public const string RelationshipsTitle = "People and how they connect";
    public const string RelationshipsLede = "Facts that name two people or a person and a place.";
    public const string RelationshipsEmpty = "No connections yet. Analyse a scene.";

    /// <summary>What belongs in each of the canon analysis page's sections.</summary>
    public static string ViewHint(string view) => view switch
    {
        "Browse" => "The reference, grouped by person, place and thing.",
        "Needs attention" => "Continuity questions, and claims that are still uncertain.",
        "Chapters" => "Which chapters have been read, and the claims each one added.",
        "Your changes" => "Corrections and decisions you have made.",
        _ => ""
    };

    /// <summary>The notice the running panel swaps in: which chapter is being read.</summary>
    public static string Reading(string? chapterTitle)
    {
        var title = string.IsNullOrWhiteSpace(chapterTitle) ? "this chapter" : chapterTitle.Trim();
        return "Reading " + title + " for people and facts. The draft stays yours.";
    }

    /// <summary>Whether a book analysis queued nothing and came back with a notice
    /// other than the not-configured one.</summary>
    public static bool AnalyseRefused(int queued, string? notice) =>
        notice != null && queued == 0 && notice != ReviewUnavailable;
}

/// <summary>The categories of candidate warning. They describe what a model noticed,
/// not what is wrong: every one of them is a candidate the writer may dismiss.</summary>
public static class CanonWarningKinds
{
    /// <summary>Two facts about the same thing that cannot both be true.</summary>
    public const string Contradiction = "contradiction";
    /// <summary>A fact used where the character could not reasonably know it.</summary>
    public const string KnowledgeLeak = "knowledge_leak";
    /// <summary>The timing of something depends on something else happening first.</summary>
    public const string Timeline = "timeline";
    /// <summary>How two characters are connected has been stated two ways.</summary>
    public const string Relationship = "relationship";

    /// <summary>Plain label for a kind, for the canon panel.</summary>
    public static string Label(string kind) => kind switch
    {
        Contradiction => "Clash",
        KnowledgeLeak => "Knew too soon",
        Timeline => "When this happens",
        Relationship => "Relationship",
        _ => kind ?? ""
    };
}

/// <summary>The things a book can leave open: promises, mysteries and goals.</summary>
public static class CanonThreadKinds
{
    /// <summary>Something the text has pointed at that it has not yet paid off.</summary>
    public const string Promise = "promise";
    /// <summary>A question the text has raised but not answered.</summary>
    public const string Mystery = "mystery";
    /// <summary>Something a character has set out to do that is not yet done.</summary>
    public const string Goal = "goal";

    /// <summary>Plain label for a kind.</summary>
    public static string Label(string kind) => kind switch
    {
        Promise => "Promise",
        Mystery => "Mystery",
        Goal => "Goal",
        _ => kind ?? ""
    };
}

/// <summary>How a thread stands today. Stored as text, following CanonFactStatuses.</summary>
public static class CanonThreadStatuses
{
    /// <summary>Still open. The default.</summary>
    public const string Open = "open";
    /// <summary>The writer has marked it paid off.</summary>
    public const string Resolved = "resolved";
    /// <summary>The writer has decided not to pay it off.</summary>
    public const string Dismissed = "dismissed";

    /// <summary>True when the thread still needs attention.</summary>
    public static bool IsOpen(string? value) => value == Open;

    /// <summary>Plain label for a status.</summary>
    public static string Label(string status) => status switch
    {
        Open => "Open",
        Resolved => "Resolved",
        Dismissed => "Dismissed",
        _ => status ?? ""
    };
}

/// <summary>A modest, deterministic token budget for prompts that do not handle a full
/// manuscript. The estimate is coarse (about four characters to one token).</summary>
public static class CanonToken
{
    /// <summary>The default number of tokens a request may spend on stored canon evidence.</summary>
    public const int DefaultBudget = 900;

    /// <summary>The budget for the ongoing chat asides.</summary>
    public const int TalkBudget = 700;

    /// <summary>Estimate one string's token count: about four characters per token,
    /// rounded up; the empty string costs zero.</summary>
    public static int Estimate(string? text)
    {
        var value = text ?? "";
        return value.Length == 0 ? 0 : Math.Max(1, (int)Math.Ceiling(value.Length / 4.0));
    }
}
