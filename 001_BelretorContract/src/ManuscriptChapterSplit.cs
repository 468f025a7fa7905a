/*
 * Turns pasted or uploaded manuscript text into ImportChapter rows, and orders loose chapter files
 * by their numbers. FromMarkdownDocument and FromPlainText cut the text with zero-width lookahead
 * regexes, so each part starts with its opener line. FromParts holds a heading-only part back as
 * the title of the next prose part, and FromBody takes each row's title, number and body from a
 * leading heading, a short opening line or the fallback title. Finalise then marks each row as
 * front matter, chapter or back matter by where it sits relative to the first real chapter, and
 * renumbers SortOrder from 1. ComparePaths, IsChapterPath, NumberFromPath and TitleFromFileName
 * work on file paths, and FromDraft passes the last two into FromBody.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Belretor.Domain;

/// <summary>
/// Pure utilities for the book importer: split a pasted/uploaded manuscript
/// into chapters using explicit markers ("Chapter 1 – …", markdown headings,
/// or a separator page), classify front/back matter, and restore natural
/// numeric chapter ordering in loose-file trees.
/// </summary>
public static partial class ManuscriptChapterSplit
{
    /// <summary>
    /// The file name supplies both fallbacks, a leading number and a title: "03-the-storm.md" gives
    /// 3 and "The Storm". FromBody only fills a null number, so this path number beats any number
    /// in a heading inside the text. A heading title in the text still replaces the file-name
    /// title.
    /// </summary>
    public static ImportChapter FromDraft(int sort, string pathOrTitle, string text)
    {
        var numberFromPath = NumberFromPath(pathOrTitle);
        var titleFromPath = TitleFromFileName(pathOrTitle);
        return FromBody(sort, titleFromPath, text, numberFromPath);
    }

    /// <summary>
    /// Builds one chapter row in a fixed order: parse a heading or the fallback title, promote a
    /// short opening line, drop a repeated markdown heading, then tidy and validate the title. A
    /// number passed in is never overwritten; each later step fills it only while it is null.
    /// </summary>
    public static ImportChapter FromBody(
        int sort,
        string fallbackTitle,
        string text,
        int? number = null)
    {
        // Normalising to '\n' comes first because StripFirstLine, PromoteOpeningTitle and the
        // line-based regexes split on '\n' alone.
        var body = (text ?? "").Replace("\r\n", "\n").Trim();
        var title = string.IsNullOrWhiteSpace(fallbackTitle) ? $"Chapter {sort}" : fallbackTitle.Trim();

        // Prefer a leading heading inside the body, otherwise the path/file
        // title the caller resolved.
        var heading = FirstHeading(body) ?? FirstPlainHeading(body);
        // Only the first non-blank line is checked: a markdown heading of any level, or a plain
        // line that parses as a Chapter, Prologue or number-dash label. The body was trimmed, so
        // that heading is its first line and StripFirstLine removes exactly it.
        if (heading is not null)
        {
            var parsed = ParseHeading(heading);
            if (!string.IsNullOrWhiteSpace(parsed.Title))
            {
                title = parsed.Title;
            }
            number ??= parsed.Number;
            body = StripFirstLine(body);
        }
        else
        {
            // With no heading in the body, the fallback title itself is parsed, so a caller title
            // "Chapter 4 – Ashes" becomes title "Ashes" with number 4.
            var parsed = ParseHeading(title);
            if (!string.IsNullOrWhiteSpace(parsed.Title))
            {
                title = parsed.Title;
            }
            number ??= parsed.Number;
        }
        // Runs after the heading parse, so it sees the shortened title: "Chapter 3" with body "The
        // Storm\n\nRain fell." becomes title "The Storm" and body "Rain fell.".
        body = PromoteOpeningTitle(ref title, ref number, body);
        // A markdown heading that still leads the body is dropped only when it repeats the final
        // title, so a different section heading stays.
        body = StripLeadingHeading(body, title);
        title = PrettyTitle(title);

        // A title that TitleRules.Validate rejects (any non-null result) falls back to the
        // positional "Chapter {sort}", not to the caller's title.
        if (TitleRules.Validate(title) is not null)
            title = $"Chapter {sort}";

        // ClassifyTitle only returns "front_matter" or "chapter". Back matter is decided later by
        // Finalise, which sees the whole list. Matter rows start out excluded.
        var role = ClassifyTitle(title);
        return new ImportChapter(
            sort,
            TitleRules.Normalise(title),
            body,
            number,
            role,
            Included: role == "chapter");
    }

    /// <summary>
    /// Split one markdown document into chapters. Tries explicit markers
    /// first ("Chapter 12 – The Long Road", markdown H1/H2 headings), then
    /// falls back to one whole-body chapter.
    /// </summary>
    public static List<ImportChapter> FromMarkdownDocument(string text, string fallbackTitle)
    {
        // Form feeds become line breaks, so a heading after a page break sits at the start of a
        // line where the multiline anchors can match.
        var normal = (text ?? "").Replace("\r\n", "\n").Replace('\f', '\n');
        // The pattern is a zero-width lookahead, so Split cuts before each "# Title" line and
        // keeps that line at the start of its part. Text before the first H1 becomes parts[0],
        // which is an empty string when the document opens with one.
        var parts = MarkdownChapterSplit().Split(normal);
        return FromParts(parts, fallbackTitle, markdownHeadings: true);
    }

    /// <summary>
    /// Split plain text (pasted/uploaded) into chapters on explicit markers.
    /// </summary>
    public static List<ImportChapter> FromPlainText(string text, string fallbackTitle)
    {
        var normal = (text ?? "").Replace("\r\n", "\n").Replace('\f', '\n');
        // A line counts only if it starts, after indentation, with "Chapter N", Prologue, Epilogue
        // or "# Title" and has at most 80 more characters. So a long prose line starting "Chapter
        // 7 was the hardest…" does not split.
        var parts = PlainChapterSplit().Split(normal);
        return FromParts(parts, fallbackTitle, markdownHeadings: false);
    }

    /// <summary>
    /// Classify + normalise a finished chapter list. Front/back matter are
    /// heuristics here; the author still reviews every row before commit.
    /// </summary>
    public static List<ImportChapter> Finalise(
        string bookTitle,
        IReadOnlyList<ImportChapter> chapters)
    {
        var result = new List<ImportChapter>();
        // Flips on the first row marked as a chapter. Matter before it is front matter; matter
        // after it is back matter.
        var sawBody = false;

        foreach (var c in chapters)
        {
            // Rows with neither title nor body are dropped here, which leaves gaps that the final
            // renumbering closes.
            if (string.IsNullOrWhiteSpace(c.BodyMarkdown) &&
                string.IsNullOrWhiteSpace(c.Title))
            {
                continue;
            }

            var title = string.IsNullOrWhiteSpace(c.Title) ? "Untitled" : c.Title.Trim();
            var role = c.Role;
            var words = WordCounter.Count(c.BodyMarkdown);
            // A row is matter when its folded title starts with a MatterTitles entry. It is also
            // matter when it is a title page: its title folds to the book title and its body has
            // at most 250 words.
            if (IsMatterTitle(title) || IsTitlePage(title, bookTitle, words))
            {
                role = sawBody ? "back_matter" : "front_matter";
            }
            else
            {
                role = "chapter";
                sawBody = true;
            }

            var included = role == "chapter" && !IsMatterTitle(title);
            // Titles rejected by TitleRules.Validate become "Untitled" here, unlike FromBody,
            // which falls back to "Chapter N".
            result.Add(c with
            {
                Title = TitleRules.Validate(title) is null
                    ? TitleRules.Normalise(title)
                    : "Untitled",
                Role = role,
                Included = included,
            });
        }

        // When no row ended up included, every row is turned into an included chapter. An empty
        // input stays an empty list.
        if (result.Count > 0)
        {
            // If every row was classified as matter, include every row as a
            // chapter (the author reviews anyway).
            if (result.All(c => !c.Included))
            {
                result = result
                    .Select(c => c with { Included = true, Role = "chapter" })
                    .ToList();
            }
        }

        // Positions are rewritten as 1..n over the kept rows. With a different book title, input
        // [blank row, "Dedication", "One"] gives Dedication at 1 as front_matter and One at 2 as
        // an included chapter.
        return result
            .Select((c, i) => c with { SortOrder = i + 1 })
            .ToList();
    }

    /// <summary>
    /// True when a body is nothing but a chapter title (authors occasionally
    /// paste a separate heading document). Discarded, never stored as prose.
    /// </summary>
    public static bool IsHeadingOnly(string markdown)
    {
        // A null, empty or whitespace body counts as heading-only.
        var t = (markdown ?? "").Trim();
        if (string.IsNullOrWhiteSpace(t))
            return true;

        // Without a markdown heading, or a first line that is a Chapter, Prologue or number-dash
        // label, the body is treated as prose.
        var heading = FirstHeading(t) ?? FirstPlainHeading(t);
        if (heading is null)
            return false;

        // Passing null strips any leading markdown heading whatever its text. A plain "Chapter 3"
        // line is not a markdown heading and stays in after, where the size checks below still
        // accept it.
        var after = StripLeadingHeading(t, null);
        if (string.IsNullOrWhiteSpace(after))
            return true;
        // What follows the heading may be a short subtitle: at most 24 words on at most three
        // non-empty lines of up to 80 characters each. For example, "# Chapter 3\nThe Storm" is
        // heading-only.
        if (WordCounter.Count(after) > 24)
            return false;
        var lines = after.Split(
            '\n',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return lines.Length <= 3 && lines.All(line => line.Length <= 80);
    }

    /// <summary>
    /// Compare two root-relative file paths with numeric-aware segment
    /// comparison (so "2-", "10-", "45-" sort 2 → 10 → 45, not "10-" first).
    /// Both plain and "2 - …" styles sort by the same leading number.
    /// </summary>
    public static int ComparePaths(string a, string b)
    {
        // Backslashes become '/' so Windows and POSIX paths tokenize alike. A null argument throws
        // here.
        var at = Tokenize(a.Replace('\\', '/'));
        var bt = Tokenize(b.Replace('\\', '/'));
        var len = Math.Min(at.Count, bt.Count);
        // Tokens alternate between digit runs and non-digit runs and are compared pair by pair.
        // "chapters/2-a.md" against "chapters/10-b.md" compares "chapters/" as equal, then 2 with
        // 10, so the first path sorts earlier.
        for (var i = 0; i < len; i++)
        {
            var cmp = at[i].CompareTo(bt[i]);
            if (cmp != 0)
                return cmp;
        }

        // When one token list is a prefix of the other, the shorter path sorts first.
        return at.Count.CompareTo(bt.Count);
    }

    /// <summary>
    /// True when a root-relative path is a .md or .txt file inside a
    /// chapters/ folder.
    /// </summary>
    public static bool IsChapterPath(string path)
    {
        if (!path.EndsWith(".md", StringComparison.OrdinalIgnoreCase) &&
            !path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var segments = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The last segment is the file name and is skipped. So "chapters.md" is rejected, while
        // "book/Chapters/01.md" is accepted at any depth.
        for (var i = 0; i < segments.Length - 1; i++)
        {
            if (segments[i].Equals("chapters", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>Extract a leading chapter number from a path or file name.</summary>
    public static int? NumberFromPath(string path)
    {
        // Only the file name is read; directory names are ignored. LeadingNumber needs a word
        // boundary after the digits, so "12-x.md" gives 12, but "12_x.md" and "12x.md" give null
        // because '_' and letters are word characters.
        var stem = Path.GetFileNameWithoutExtension(path ?? "");
        var match = LeadingNumber().Match(stem);
        if (!match.Success)
            return null;
        // A digit run too large for int fails TryParse and gives null.
        return int.TryParse(match.Groups[1].Value, CultureInfo.InvariantCulture, out var n) && n >= 0
            ? n
            : (int?)null;
    }

    public static string StripLeadingHeading(string body, string? title)
    {
        if (string.IsNullOrWhiteSpace(body))
            return "";

        var text = body.Replace("\r\n", "\n").TrimStart();
        var match = LeadingHeadingLine().Match(text);
        // Only a markdown heading at the very start of the text counts. The multiline regex can
        // match a heading further down, and the Index check rejects that.
        if (!match.Success || match.Index != 0)
            return text.Trim();

        var heading = match.Groups[1].Value.Trim();
        // A null title removes the heading unconditionally. Otherwise the heading must fold to the
        // title or parse to it: heading "Chapter 3 – The Storm" matches title "The Storm".
        if (title is null || HeadingsMatch(heading, title) || ParseHeading(heading).Title.Equals(title, StringComparison.OrdinalIgnoreCase))
            text = text[match.Length..].TrimStart();

        return text.Trim();
    }

    /// <summary>
    /// True when a line is a credible *new* chapter opener we should split on:
    /// not prose echo buried mid-chapter. Markers only trigger a split when
    /// they appear as a whole trimmed line.
    /// </summary>
    public static bool LooksLikeOpener(string text)
    {
        // Markup is stripped first, so "**Chapter 3**" or an aligned <p> line is judged by its
        // text. Lines over 200 characters are treated as prose.
        var trimmed = StripMarkup(text ?? "");
        if (trimmed.Length == 0 || trimmed.Length > 200)
            return false;

        // Any one pattern is enough, including a bare number of up to three digits such as "7", or
        // a "12. Title" line.
        return ChapterLabel().IsMatch(trimmed) ||
               PrologueLabel().IsMatch(trimmed) ||
               NumberDashTitle().IsMatch(trimmed) ||
               BareChapterNumber().IsMatch(trimmed) ||
               BareChapterHeading().IsMatch(trimmed);
    }

    public static string Excerpt(string markdown, int maxChars = 280)
    {
        if (string.IsNullOrWhiteSpace(markdown))
            return "";
        var trimmed = Whitespace().Replace(markdown.Trim(), " ");
        // Whitespace runs collapse to one space before the cut. When cut, the ellipsis is added
        // after trimming, so the result can be one character longer than maxChars.
        return trimmed.Length <= maxChars ? trimmed : trimmed[..maxChars].TrimEnd() + "…";
    }

    public static bool IsMatterTitle(string title)
    {
        var folded = Fold(title);
        if (folded.Length == 0)
            return false;
        foreach (var marker in MatterTitles)
        {
            if (folded == marker || folded.StartsWith(marker + " ", StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    public static (int? Number, string Title) ParseHeading(string raw)
    {
        // Patterns are tried in a fixed order and the first match wins: Chapter label, number-dash
        // title, bare number, Prologue, and otherwise the cleaned text with no number.
        var clean = StripMarkup(raw).Trim();
        if (clean.Length == 0)
            return (null, "");

        // Chapter 12 – The Long Road, Chapter 12: …, Chapter 12
        var chapter = ChapterLabel().Match(clean);
        if (chapter.Success)
        {
            // A number too large for int leaves n null. With no subtitle, the title keeps the
            // digits as written, so "Chapter 007" gives (7, "Chapter 007").
            int? n = int.TryParse(chapter.Groups[1].Value, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : null;
            var rest = chapter.Groups[2].Value.Trim();
            return (n, rest.Length > 0 ? rest : $"Chapter {chapter.Groups[1].Value}");
        }

        var dash = NumberDashTitle().Match(clean);
        // "3. Ashes" gives (3, "Ashes"). The separator must be followed by whitespace, so "3.5"
        // does not match.
        if (dash.Success && int.TryParse(dash.Groups[1].Value, CultureInfo.InvariantCulture, out var dashNum) && dashNum >= 0)
            return (dashNum, dash.Groups[2].Value.Trim());

        var bare = BareChapterNumber().Match(clean);
        // A line of one to three digits, such as "7", gives (7, "Chapter 7").
        if (bare.Success && int.TryParse(bare.Groups[1].Value, CultureInfo.InvariantCulture, out var bareNum) && bareNum >= 0)
            return (bareNum, $"Chapter {bareNum}");

        var prologue = PrologueLabel().Match(clean);
        if (prologue.Success)
        {
            var rest = prologue.Groups[1].Value.Trim();
            // Prologue gets number 0, and any subtitle is joined back with an en dash: "Prologue:
            // The Fall" gives (0, "Prologue – The Fall"). Epilogue has no rule here and returns
            // (null, "Epilogue").
            var title = rest.Length == 0 ? "Prologue" : "Prologue – " + rest.TrimStart('–', '-', '—', ':', ' ');
            return (0, title);
        }

        return (null, clean);
    }

    private static List<ImportChapter> FromParts(string[] parts, string fallbackTitle, bool markdownHeadings)
    {
        var chapters = new List<ImportChapter>();
        // Zero or one part means no opener split the text. The whole text then becomes one chapter
        // under the fallback title, or no chapter when it is blank.
        if (parts.Length <= 1)
        {
            var whole = parts.Length == 1 ? parts[0] : "";
            if (string.IsNullOrWhiteSpace(whole))
                return chapters;
            chapters.Add(FromBody(1, fallbackTitle, whole));
            return chapters;
        }

        var index = 1;
        string? pendingTitle = null;
        int? pendingNumber = null;

        foreach (var raw in parts)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;

            var trimmed = raw.Trim();
            // A single-line part is a heading with no prose under it, such as "# Part One"
            // directly followed by the next opener. Its parsed title and number wait for the next
            // prose part. A second such part before any prose replaces the first.
            if (LooksLikeBareHeading(trimmed, markdownHeadings))
            {
                var heading = ParseHeading(StripMarkup(trimmed.TrimStart('#', ' ')));
                pendingTitle = heading.Title;
                pendingNumber = heading.Number;
                continue;
            }

            // The first prose part with no pending heading gets the caller's title, and later ones
            // get "Chapter {index}". FromBody can still override either from a heading inside the
            // part.
            var title = pendingTitle ?? (index == 1 ? fallbackTitle : $"Chapter {index}");
            var num = pendingNumber;
            pendingTitle = null;
            pendingNumber = null;
            chapters.Add(FromBody(index, title, trimmed, num));
            index++;
        }

        // A heading still pending at the end becomes a chapter whose body is the heading's own
        // title text.
        if (pendingTitle is not null)
            chapters.Add(FromBody(index, pendingTitle, pendingTitle, pendingNumber));
        return chapters;
    }

    private static bool LooksLikeBareHeading(string trimmed, bool markdownHeadings)
    {
        // A newline means the part carries prose, so it is never a bare heading.
        if (trimmed.Contains('\n'))
            return false;
        if (trimmed.Length > 200)
            return false;
        // In markdown mode any heading level counts. BareChapterHeading only checks how the line
        // starts, so "Chapter 3 – The Storm" also qualifies.
        if (markdownHeadings && LeadingHeadingLine().IsMatch(trimmed))
            return true;
        if (BareChapterHeading().IsMatch(trimmed))
            return true;
        return PrologueLabel().IsMatch(StripMarkup(trimmed));
    }

    private static string PromoteOpeningTitle(ref string title, ref int? number, string body)
    {
        var parsed = ParseHeading(title);
        // Promotion only applies to a generic title: a numbered "Chapter …" title, exactly
        // "Prologue", or a title still in "Chapter N …" form. Any other title is kept as it is.
        if (!(parsed.Number.HasValue && parsed.Title.StartsWith("Chapter ", StringComparison.OrdinalIgnoreCase))
            && !title.Equals("Prologue", StringComparison.OrdinalIgnoreCase)
            && !ChapterLabel().IsMatch(title))
        {
            return body;
        }

        var lines = body.Split('\n');
        var line = 0;
        while (line < lines.Length && string.IsNullOrWhiteSpace(lines[line]))
            line++;
        if (line >= lines.Length)
            return body;

        var first = CleanHeadingLine(lines[line]);
        // The candidate must look like a title, not prose: 1 to 80 characters after markup
        // removal, no '.', '?' or '!', at most six words, and not a matter title.
        if (first.Length == 0 || first.Length > 80)
            return body;
        if (first.Contains('.') || first.Contains('?') || first.Contains('!'))
            return body;
        if (WordCounter.Count(first) > 6)
            return body;
        if (IsMatterTitle(first))
            return body;

        var nested = ParseHeading(first);
        if (string.IsNullOrWhiteSpace(nested.Title))
            return body;
        // A line that only repeats a plain "Chapter N" adds nothing, so it stays in the body.
        if (nested.Number is not null &&
            nested.Title.StartsWith("Chapter ", StringComparison.OrdinalIgnoreCase) &&
            nested.Title.Equals($"Chapter {nested.Number}", StringComparison.OrdinalIgnoreCase))
        {
            return body;
        }

        title = nested.Title;
        // The number is filled only if it is still null. The promoted line and any blank lines
        // above it are removed from the body.
        number ??= nested.Number;
        return string.Join('\n', lines.Skip(line + 1)).Trim();
    }

    private static string? FirstHeading(string body)
    {
        // Trimming first lets a heading after blank lines count. A heading further down is
        // rejected by the Index check.
        var m = LeadingHeadingLine().Match(body.TrimStart());
        if (!m.Success || m.Index != 0)
            return null;
        return m.Groups[1].Value.Trim();
    }

    private static string? FirstPlainHeading(string body)
    {
        var line = body.Split('\n').FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim();
        if (string.IsNullOrWhiteSpace(line) || line.Length > 200)
            return null;

        var clean = CleanHeadingLine(line);
        if (clean.Length == 0 || clean.Length > 200)
            return null;
        // Only the first non-blank line is tried, and it is accepted only as a Chapter label,
        // Prologue or number-dash title. Bare numbers and Epilogue lines are not headings here.
        if (ChapterLabel().IsMatch(clean) || PrologueLabel().IsMatch(clean) || NumberDashTitle().IsMatch(clean))
            return clean;
        return null;
    }

    private static string StripFirstLine(string body)
    {
        var text = body.TrimStart();
        var newline = text.IndexOf('\n');
        // A body of a single line becomes empty.
        return newline < 0 ? "" : text[(newline + 1)..].TrimStart();
    }

    private static bool HeadingsMatch(string heading, string title)
        => Fold(heading) == Fold(title) || Fold(ParseHeading(heading).Title) == Fold(title);

    private static string ClassifyTitle(string title)
    {
        if (IsMatterTitle(title))
            return "front_matter";
        return "chapter";
    }

    private static bool IsTitlePage(string title, string bookTitle, int words)
        => words <= 250 && !string.IsNullOrWhiteSpace(bookTitle) && Fold(title) == Fold(bookTitle);

    private static string Fold(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";
        // FormKD splits accented letters into a base letter plus combining marks, which are then
        // removed. So "Café—Noir!" folds to "cafe noir": accents go, case is lowered and
        // punctuation runs become spaces.
        var normalised = value.Trim().Normalize(NormalizationForm.FormKD);
        var letters = new string(normalised
            .Where(c => char.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            .ToArray());
        letters = letters.ToLowerInvariant();
        letters = SkipPunct().Replace(letters, " ");
        return Whitespace().Replace(letters, " ").Trim();
    }

    private static string CleanHeadingLine(string value) => StripMarkup(value);

    private static string StripMarkup(string value)
    {
        var text = (value ?? "").Trim();
        // An aligned HTML paragraph is unwrapped, leading '#' marks are removed, and "*…*" or
        // "_…_" runs are replaced by their inner text, so "**Chapter 3**" becomes "Chapter 3".
        text = AlignedParagraph().Replace(text, "$1");
        text = text.TrimStart('#', ' ');
        text = MarkdownWrap().Replace(text, "$1");
        return Whitespace().Replace(text, " ").Trim();
    }

    /// <summary>
    /// Numbers compare by value and sort before any text token. Text compares ordinally and is
    /// already lower-cased by Tokenize. "02" and "2" compare equal.
    /// </summary>
    private readonly record struct PathToken(bool IsNumber, string Text, long Number) : IComparable<PathToken>
    {
        public int CompareTo(PathToken other)
        {
            if (IsNumber && other.IsNumber)
                return Number.CompareTo(other.Number);
            if (IsNumber != other.IsNumber)
                return IsNumber ? -1 : 1;
            return string.CompareOrdinal(Text, other.Text);
        }
    }

    private static List<PathToken> Tokenize(string path)
    {
        var tokens = new List<PathToken>();
        foreach (Match m in PathTokenPattern().Matches(path))
        {
            // A digit run too long for long fails TryParse and is kept as a text token, which then
            // sorts after any number token.
            if (m.Groups[1].Success && long.TryParse(m.Groups[1].Value, CultureInfo.InvariantCulture, out var n))
            {
                tokens.Add(new PathToken(IsNumber: true, Text: "", Number: n));
            }
            else
            {
                tokens.Add(new PathToken(IsNumber: false, Text: m.Value.ToLowerInvariant(), Number: 0));
            }
        }

        return tokens;
    }

    /// <summary>
    /// Multiline lets Match find a heading on any line, so callers require Index 0.
    /// </summary>
    [GeneratedRegex(@"^#+\s+(.+)$", RegexOptions.Multiline)]
    private static partial Regex LeadingHeadingLine();

    [GeneratedRegex(@"^(\d+)\b")]
    private static partial Regex LeadingNumber();

    // Only markdown H1 openers; markdown "## Chapter …" stays inside the
    // current chapter as a section heading.
    [GeneratedRegex(@"(?=^# [^#\n]+$)", RegexOptions.Multiline)]
    private static partial Regex MarkdownChapterSplit();

    // Opener lines a human would treat as "new chapter begins here", not
    // arbitrary mid-chapter prose.
    [GeneratedRegex(@"(?=^\s*(?:Chapter\s+\d+|Prologue\b|Epilogue\b|# [^#\n]+)[^\n]{0,80}$)",
        RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex PlainChapterSplit();

    // A chapter opener is a whole trimmed line: Chapter N, Prologue/Epilogue,
    // optionally behind markdown heading marks. Prose that mentions "Chapter 7"
    // mid-sentence is not an opener and must not start a new chapter.
    [GeneratedRegex(@"^\s*(?:#+\s*)?(?:Chapter\s+\d+|Prologue\b|Epilogue\b)\b", RegexOptions.IgnoreCase)]
    private static partial Regex BareChapterHeading();

    /// <summary>
    /// The separator is optional, and group 2 takes the rest of the line, which may be empty.
    /// </summary>
    [GeneratedRegex(@"^Chapter\s+(\d+)\s*[-–—:]?\s*(.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex ChapterLabel();

    [GeneratedRegex(@"^(\d+)\s*[-–—.]\s+(.+)$")]
    private static partial Regex NumberDashTitle();

    /// <summary>
    /// At most three digits, so a four-digit year alone on a line is not read as a chapter number.
    /// </summary>
    [GeneratedRegex(@"^(\d{1,3})$")]
    private static partial Regex BareChapterNumber();

    [GeneratedRegex(@"^<p\s+align=""[^""]*"">(.+)</p>$", RegexOptions.IgnoreCase)]
    private static partial Regex AlignedParagraph();

    [GeneratedRegex(@"^Prologue\b(?:\s*[-–—:]?\s*(.*))?$", RegexOptions.IgnoreCase)]
    private static partial Regex PrologueLabel();

    /// <summary>
    /// Lazy, so each wrapped run is unwrapped on its own. A marker with no closing marker is left
    /// in place.
    /// </summary>
    [GeneratedRegex(@"[*_]+(.+?)[*_]+")]
    private static partial Regex MarkdownWrap();

    [GeneratedRegex(@"[^\p{L}\p{N}\s]+")]
    private static partial Regex SkipPunct();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    /// <summary>
    /// Every character falls into exactly one token, either a digit run or a non-digit run.
    /// </summary>
    [GeneratedRegex(@"(\d+)|(\D+)")]
    private static partial Regex PathTokenPattern();

    /// <summary>
    /// Derive a human title from a draft file name: "chapter-01.md" →
    /// "Chapter 01"; "my-story.md" → "My Story"; camelCase names get spaces.
    /// </summary>
    public static string TitleFromFileName(string fileName)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName ?? "");
        if (string.IsNullOrWhiteSpace(stem))
            return "Imported manuscript";

        // Leading digits and any spaces, underscores or dashes after them are dropped, so "07.md"
        // leaves nothing and gives "Imported manuscript".
        var withoutNumberPrefix = TitleNumberPrefix().Replace(stem, "");
        // camelCase and acronym boundaries get spaces before lowercasing, so "theLongRoad" becomes
        // "The Long Road" and "HTMLParser" becomes "Html Parser".
        var spaced = TitleCamelBreak().Replace(withoutNumberPrefix, "$1 $2");
        spaced = TitleCamelAcronym().Replace(spaced, "$1 $2");
        spaced = spaced.Replace('_', ' ').Replace('-', ' ').Trim();
        if (string.IsNullOrWhiteSpace(spaced))
            return "Imported manuscript";

        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(spaced.ToLowerInvariant());
    }

    [GeneratedRegex(@"^\d+[\s_\-]*")]
    private static partial Regex TitleNumberPrefix();

    [GeneratedRegex(@"([a-z])([A-Z])")]
    private static partial Regex TitleCamelBreak();

    [GeneratedRegex(@"([A-Z]+)([A-Z][a-z])")]
    private static partial Regex TitleCamelAcronym();

    /// <summary>
    /// Entries are in folded form, lowercase with no punctuation, because IsMatterTitle compares
    /// them against Fold output.
    /// </summary>
    private static readonly string[] MatterTitles =
    [
        "acknowledgements", "acknowledgments", "about the author", "about the authors",
        "also by", "also by this author", "books by", "by the same author", "colophon",
        "contents", "copyright", "cover", "dedication", "imprint", "isbn", "praise for",
        "table of contents", "title page", "titlepage", "toc",
    ];
}
