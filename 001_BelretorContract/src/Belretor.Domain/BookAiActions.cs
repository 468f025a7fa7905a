namespace Belretor.Domain;

/// <summary>Static rules for the book-scoped AI actions (port spec §27, §35).</summary>
public sealed record BookAiAction(string Kind, string Title, string Lede, string Hint);

public static class BookAiActions
{
    /// <summary>
    /// Converts a word count to characters for both chunking and the token estimate, so changing it
    /// moves cost and pass count together.
    /// </summary>
    public const int CharsPerWord = 5;
    public const int TypicalOutputTokens = 2000;

    public static readonly IReadOnlyList<BookAiAction> All = new BookAiAction[]
    {
        new("characters", "Who changed on the page", "Read this book against the character bible. Propose new sheets and merges for people who appear here.", "Nothing is written to a character sheet until you accept."),
        new("world", "Places and lore from this draft", "Read this book against places and lore. Propose new sheets and merges — never a silent overwrite.", "Nothing is written to the world bible until you accept."),
        new("timeline", "Key events from this book", "Draft chronological events from this manuscript. You accept, edit, or dismiss each one.", "Nothing is added to the timeline until you accept.")
    };

    /// <summary>Extract kinds that read the manuscript and offer drafted proposals.</summary>
    public static string ExtractFocus(string kind) =>
        kind switch
        {
            "characters" => "character",
            "world" => "world",
            _ => ""
        };

    /// <summary>Entry types an extract kind drafts (spec §27).</summary>
    public static IReadOnlyList<string> EntryTypes(string kind) =>
        kind switch
        {
            "characters" => new[] { "character" },
            "world" => new[] { "place", "lore" },
            _ => Array.Empty<string>()
        };

    /// <summary>
    /// Entry types for a standalone extract focus. <c>character</c> covers only the character
    /// bible; <c>world</c> covers places and lore; other focuses draft no bible
    /// entries.
    /// </summary>
    public static IReadOnlyList<string> EntryTypesFromFocus(string focus) =>
        focus switch
        {
            "character" => EntryTypes("characters"),
            "world" => EntryTypes("world"),
            _ => Array.Empty<string>()
        };

    /// <summary>Extraction is the one kind already on ed_ai_runs / ed_ai_proposals.</summary>
    public static bool IsExtract(string kind) => kind is "characters" or "world";

    /// <summary>Per-chunk character cap.</summary>
    public static int CapChars(string kind) => kind == "timeline" ? PromptLimits.TimelineManuscriptMaxChars : PromptLimits.ImportExtractManuscriptMaxChars;

    /// <summary>How many passes a whole-book action needs to entertain every word.</summary>
    public static int ChunkCount(string kind, int wordCount) =>
        wordCount <= 0 ? 1 : Math.Max(1, (int)Math.Ceiling(wordCount * CharsPerWord / (double)Math.Max(CapChars(kind), 1)));

    /// <summary>Estimated AI credits (spec §35).</summary>
    public static int EstimateCredits(string kind, int wordCount)
    {
        var chars = wordCount * CharsPerWord;
        // Chunks are ceil(chars / cap), never fewer than one, so zero or negative word counts
        // still cost one pass. If the cap were 20,000, 10,000 words (50,000 chars) would take 3
        // chunks.
        var chunks = ChunkCount(kind, wordCount);
        // Input tokens are estimated as chars / 4 with a floor of 1, and output is charged per
        // chunk. For 10,000 words in 3 chunks that is 12,500 input and 6,000 output tokens.
        return CreditMeter.CreditsFromTokens(Math.Max(chars / 4, 1), TypicalOutputTokens * chunks);
    }

    /// <summary>The plain trustworthy language the cost preview shows (spec §35).</summary>
    public static string Band(int credits) => credits <= 8 ? "low" : credits <= 20 ? "medium" : "high";

    /// <summary>
    /// Thresholds come from Band: 8 or fewer credits is low, up to 20 is medium. For example, 12
    /// credits gives the medium label plus "about 12 credits". Only exactly 1 takes the singular
    /// noun.
    /// </summary>
    public static string CostCopy(string kind, int wordCount)
    {
        var credits = EstimateCredits(kind, wordCount);
        var level = BookAiCreditBands.Label(Band(credits));
        // N0 adds group separators in the current culture, for example 1,234.
        var amount = credits.ToString("N0");
        var noun = credits == 1 ? "credit" : "credits";
        return $"{level} · about {amount} {noun}";
    }
}
