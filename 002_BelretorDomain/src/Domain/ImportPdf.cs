/*
 * Turns PDF bytes into chapter text. PdfPig words on each page are grouped into lines by vertical
 * position, and header, footer and page-number lines that repeat across pages are dropped. The
 * remaining lines are rejoined into paragraphs using indentation, line gaps and short-line cues. A
 * page whose words give no lines falls back to its raw text, and a page with neither is listed in
 * the warning and the plan. The joined text is split into chapters and handed to
 * ManuscriptImport.Finish. An ImportTooComplexException becomes "too_complex", and any other
 * failure becomes "pdf_no_text".
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Belretor.Domain;

internal static class PdfImport
{
    /// <summary>
    /// Case-insensitive, whole line: "Chapter" plus digits, or "Prologue" or "Epilogue", followed
    /// by at most 80 more characters on the same line.
    /// </summary>
    private static readonly Regex Heading = new(
        @"^(?:Chapter\s+\d+|Prologue\b|Epilogue\b)[^\n]{0,80}$",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches lines like "12. The Harbour" or "3 – Night": one to four digits, a dash or dot,
    /// whitespace, then 1 to 80 characters.
    /// </summary>
    private static readonly Regex NumberedHeading = new(
        @"^\d{1,4}\s*[-–—.]\s+[^\n]{1,80}$");

    /// <summary>
    /// Matches a line made only of three or more of the listed marks and spaces, or a lone asterisk
    /// or ⁂.
    /// </summary>
    private static readonly Regex SceneBreak = new(
        @"^(?:[ *#_~·•⁂✻-]{3,}|⁂|\*)$");

    /// <summary>
    /// Matches a bare number of up to six digits, optionally wrapped in dashes as in "— 14 —".
    /// Group 1 holds the digits for the offset check in FindRunningMatter.
    /// </summary>
    private static readonly Regex PageNumber = new(
        @"^(?:[-–—]\s*)?(\d{1,6})(?:\s*[-–—])?$");

    /// <summary>
    /// Fallback is set only when no lines could be built from the page's words but page.Text still
    /// has content.
    /// </summary>
    private sealed record PdfPageText(
        int Number,
        double Height,
        List<PdfTextLine> Lines,
        string? Fallback);

    private sealed record PdfTextLine(
        string Text,
        double Left,
        double Right,
        double Bottom,
        double Top)
    {
        /// <summary>
        /// Clamped to at least 1, so the multipliers applied to it later never work from zero or a
        /// negative value.
        /// </summary>
        public double Height => Math.Max(1, Top - Bottom);
    }

    /// <summary>
    /// Any exception other than ImportTooComplexException while opening or extracting is reported
    /// as pdf_no_text, the same as an all-whitespace result.
    /// </summary>
    public static ImportParseResult Parse(byte[] bytes, string fallbackTitle)
    {
        string text;
        IReadOnlyList<int> pagesWithoutText;
        try
        {
            using var document = PdfDocument.Open(bytes);
            ImportComplexity.EnsurePdfPages(document.NumberOfPages);
            text = ExtractText(document, out pagesWithoutText);
        }
        catch (ImportTooComplexException)
        {
            return ImportParseResult.Fail("too_complex");
        }
        catch (Exception)
        {
            return ImportParseResult.Fail("pdf_no_text");
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            return ImportParseResult.Fail("pdf_no_text");
        }

        var chapters = SplitChapters(text, fallbackTitle);
        var warning = "PDF import is best-effort text. " +
                      "Scans without a text layer cannot be read.";
        if (pagesWithoutText.Count > 0)
        {
            warning += " Pages without readable text: " +
                       string.Join(", ", pagesWithoutText.Select(number =>
                           number.ToString(CultureInfo.InvariantCulture))) +
                       ". Check these pages in the original before importing.";
        }

        var result = ManuscriptImport.Finish(
            fallbackTitle,
            chapters,
            new List<ImportBibleEntry>(),
            "pdf",
            warning,
            null);
        // The plan from Finish, when present, is copied with the unreadable page numbers so they
        // can be shown alongside the warning.
        return result with
        {
            Plan = result.Plan is null
                ? null
                : result.Plan with { PagesWithoutText = pagesWithoutText },
        };
    }

    internal static List<ImportChapter> SplitChapters(string text, string fallbackTitle)
    {
        return ManuscriptChapterSplit.FromPlainText(text, fallbackTitle);
    }

    /// <summary>
    /// Overload for callers that do not need the list of unreadable pages.
    /// </summary>
    internal static string ExtractText(PdfDocument document)
    {
        return ExtractText(document, out _);
    }

    /// <summary>
    /// Works in two passes. The first builds lines for every page so that running matter can be
    /// judged across the whole document, and the second emits the text.
    /// </summary>
    private static string ExtractText(
        PdfDocument document,
        out IReadOnlyList<int> pagesWithoutText)
    {
        var pages = new List<PdfPageText>();
        var extracted = 0;
        var wordCount = 0;
        foreach (var page in document.GetPages())
        {
            var lines = LinesFromPage(page, ref extracted, ref wordCount);
            string? fallback = null;
            // Raw page text is used only when word grouping gave nothing. Its length still counts
            // toward the extracted-character budget.
            if (lines.Count == 0 && !string.IsNullOrWhiteSpace(page.Text))
            {
                ImportComplexity.AddExtractedCharacters(
                    ref extracted,
                    page.Text.Length);
                fallback = page.Text;
            }
            pages.Add(new PdfPageText(
                page.Number,
                page.Height,
                lines,
                fallback));
        }
        pagesWithoutText = pages
            .Where(page => page.Lines.Count == 0 && page.Fallback is null)
            .Select(page => page.Number)
            .ToArray();

        var runningMatter = FindRunningMatter(pages);
        var builder = new StringBuilder();
        PdfTextLine? previousLine = null;
        PdfPageText? previousPage = null;

        foreach (var page in pages)
        {
            var readingLines = page.Lines
                .Where(line => !runningMatter.Contains(line))
                .ToList();
            // A fallback page is appended as its own block and resets the previous line and page,
            // so nothing joins across it.
            if (page.Fallback is not null)
            {
                Append(builder, "\n\n", ReadableText(page.Fallback));
                previousLine = null;
                previousPage = null;
                continue;
            }
            // Every line on this page was running matter, so the next page starts a new paragraph.
            if (readingLines.Count == 0)
            {
                previousLine = null;
                previousPage = null;
                continue;
            }
            // Margins are measured on non-boundary lines so that centred headings or page numbers
            // do not shift them. If the page holds only boundary lines, all of its lines are used.
            var reading = readingLines
                .Where(line => !IsBoundary(line.Text))
                .ToList();
            var baseLeft = reading.Count > 0
                ? reading.Min(line => line.Left)
                : readingLines.Min(line => line.Left);
            var baseRight = reading.Count > 0
                ? reading.Max(line => line.Right)
                : readingLines.Max(line => line.Right);
            var lineSpacing = LineSpacing(readingLines);

            foreach (var line in readingLines)
            {
                // The default is a paragraph break. A single-space or empty join is considered
                // only between two non-boundary lines.
                var separator = "\n\n";
                if (previousLine is not null &&
                    !IsBoundary(previousLine.Text) &&
                    !IsBoundary(line.Text))
                {
                    // A first-line indent is measured from the left margin: at least 8 points or
                    // three quarters of the line height. For example, a 12-point line needs more
                    // than max(8, 9) = 9 points, so a line at baseLeft+10 counts as indented.
                    var indented = line.Left > baseLeft +
                        Math.Max(8, line.Height * 0.75);
                    if (previousPage == page)
                    {
                        var lineGap = previousLine.Bottom - line.Bottom;
                        // The previous line ends a paragraph if it stops short of the right margin
                        // by more than three line heights or 16% of the text width. For a
                        // 400-point width and 12-point lines that is max(36, 64) = 64 points.
                        var shortPrevious = previousLine.Right <
                                            baseRight -
                                            Math.Max(line.Height * 3,
                                                (baseRight - baseLeft) * 0.16);
                        // The gap is positive because lines run top-down. A gap up to 1.45 times
                        // the typical spacing continues the paragraph.
                        if (lineGap <= lineSpacing * 1.45 &&
                            !indented &&
                            !shortPrevious)
                        {
                            separator = JoinSeparator(
                                previousLine.Text,
                                line.Text);
                        }
                    }
                    else if (previousPage is not null &&
                             !indented &&
                             previousLine.Text.Length >= 45 &&
                             char.IsLower(line.Text[0]) &&
                             !EndsSentence(previousLine.Text))
                    {
                        // Across a page break, lines join only when the previous line is 45 or
                        // more characters long, has no closing punctuation, and the next line is
                        // unindented and starts lowercase.
                        separator = JoinSeparator(previousLine.Text, line.Text);
                    }
                }
                // Numbered headings are written with a leading "# ".
                var content = NumberedHeading.IsMatch(line.Text)
                    ? $"# {line.Text}"
                    : line.Text;
                // For an empty join, a trailing soft hyphen is removed from the builder. A hard
                // hyphen stays, so "self-" followed by "aware" becomes "self-aware".
                if (separator.Length == 0 &&
                    builder.Length > 0 &&
                    builder[builder.Length - 1] == '\u00ad')
                {
                    builder.Length--;
                }
                Append(builder, separator, content);
                previousLine = line;
                previousPage = page;
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// The separator is skipped for the first text, so the output never starts with a break. The
    /// total length is checked after each append.
    /// </summary>
    private static void Append(
        StringBuilder builder,
        string separator,
        string text)
    {
        if (builder.Length > 0) builder.Append(separator);
        builder.Append(text);
        ImportComplexity.EnsureExtractedCharacters(builder.Length);
    }

    /// <summary>
    /// Returns an empty join when the previous line ends in a hyphen or soft hyphen after a letter
    /// and the next line starts lowercase. Otherwise it returns a space. The length check keeps the
    /// index of the second-to-last character valid.
    /// </summary>
    private static string JoinSeparator(string previous, string current)
    {
        if (previous.Length > 1 && current.Length > 0 && char.IsLower(current[0]))
        {
            var last = previous[previous.Length - 1];
            if ((last == '-' || last == '\u00ad') &&
                char.IsLetter(previous[previous.Length - 2]))
            {
                return "";
            }
        }
        return " ";
    }

    private static bool EndsSentence(string text)
    {
        // Closing quotes are stripped first, so a line ending in done." still counts as ending a
        // sentence.
        var trimmed = text.TrimEnd('"', '”', '’', '\'');
        return trimmed.EndsWith('.') || trimmed.EndsWith('!') ||
               trimmed.EndsWith('?');
    }

    /// <summary>
    /// Takes the gaps between consecutive line bottoms, ignores gaps of 1 point or less (lines
    /// sharing a baseline), and picks the lower-quartile value so that wider paragraph gaps do not
    /// inflate it. For gaps [14, 14, 14, 14, 30] the index is (5-1)/4 = 1, giving 14. Callers pass
    /// at least one line, since lines[0] is read when there are no gaps.
    /// </summary>
    private static double LineSpacing(List<PdfTextLine> lines)
    {
        var gaps = lines.Zip(lines.Skip(1), (first, second) => first.Bottom - second.Bottom)
            .Where(gap => gap > 1)
            .Order()
            .ToList();
        if (gaps.Count > 0) return gaps[(gaps.Count - 1) / 4];
        return Math.Max(12, lines[0].Height * 1.4);
    }

    private static HashSet<PdfTextLine> FindRunningMatter(List<PdfPageText> pages)
    {
        var runningMatter = new HashSet<PdfTextLine>();
        // Fewer than three pages give too little repetition to judge, so nothing is removed.
        if (pages.Count < 3) return runningMatter;

        var candidates = new List<(PdfPageText Page, PdfTextLine Line, bool Top)>();
        foreach (var page in pages)
        {
            // The body is the set of lines inside the middle 80% of the page height. Its extent
            // sets how far furniture must stand apart.
            var body = page.Lines
                .Where(line => line.Bottom >= page.Height * 0.10 &&
                               line.Top <= page.Height * 0.90)
                .ToList();
            if (body.Count == 0) continue;
            var bodyTop = body.Max(line => line.Top);
            var bodyBottom = body.Min(line => line.Bottom);
            foreach (var line in page.Lines)
            {
                // Headings and scene breaks are never furniture, but page numbers are still
                // considered.
                if (IsBoundary(line.Text) && !PageNumber.IsMatch(line.Text)) continue;
                // Top and bottom mean lying wholly within the outer 10% bands of the page.
                var top = line.Bottom > page.Height * 0.90;
                var bottom = line.Top < page.Height * 0.10;
                // Only separated furniture qualifies; ordinary opening lines do not.
                if ((top && line.Bottom - bodyTop > line.Height * 2) ||
                    (bottom && bodyBottom - line.Top > line.Height * 2))
                {
                    candidates.Add((page, line, top));
                }
            }
        }

        // A line must recur on at least three pages or 40% of all pages, rounded up. For 20 pages
        // that is 8.
        var minimumPages = Math.Max(3, (int)Math.Ceiling(pages.Count * 0.40));
        // Text furniture is grouped by band and exact text.
        foreach (var group in candidates
            .Where(candidate => !PageNumber.IsMatch(candidate.Line.Text))
            .GroupBy(candidate => (candidate.Top, candidate.Line.Text)))
        {
            var matches = group.ToList();
            if (matches.Select(candidate => candidate.Page.Number).Distinct().Count() < minimumPages)
            {
                continue;
            }
            // A running header keeps its position from page to page.
            var bottoms = matches.Select(candidate =>
                candidate.Line.Bottom / candidate.Page.Height).ToList();
            // The relative position may vary by at most 2.5% of page height, which is 20 points on
            // an 800-point page.
            if (bottoms.Max() - bottoms.Min() > 0.025)
            {
                continue;
            }
            runningMatter.UnionWith(matches.Select(candidate => candidate.Line));
        }

        // Page numbers are grouped by band and by position rounded to 1/50 of the page height.
        // They are then grouped by printed number minus PDF page number, so printed 5, 6, 7 on
        // pages 7, 8, 9 share an offset of -2 and qualify together.
        foreach (var group in candidates
            .Where(candidate => PageNumber.IsMatch(candidate.Line.Text))
            .GroupBy(candidate => (
                candidate.Top,
                Bucket: (int)Math.Round(
                    candidate.Line.Bottom / candidate.Page.Height * 50))))
        {
            foreach (var arithmeticGroup in group.GroupBy(candidate =>
                int.Parse(
                        PageNumber.Match(candidate.Line.Text).Groups[1].Value,
                        CultureInfo.InvariantCulture) -
                    candidate.Page.Number))
            {
                if (arithmeticGroup.Select(candidate => candidate.Page.Number).Distinct().Count() >= minimumPages)
                {
                    runningMatter.UnionWith(arithmeticGroup.Select(candidate => candidate.Line));
                }
            }
        }
        return runningMatter;
    }

    /// <summary>
    /// A failure while reading words yields no lines, which lets the caller try page.Text instead.
    /// Complexity errors still propagate.
    /// </summary>
    private static List<PdfTextLine> LinesFromPage(
        Page page,
        ref int extracted,
        ref int wordCount)
    {
        List<global::UglyToad.PdfPig.Content.Word> words;
        try
        {
            words = CollectWords(page, ref extracted, ref wordCount);
        }
        catch (ImportTooComplexException)
        {
            throw;
        }
        catch (Exception)
        {
            return new List<PdfTextLine>();
        }
        if (words.Count == 0) return new List<PdfTextLine>();

        // Words whose bottoms lie within 45% of the average word height, and at least 1.5 points,
        // of the first word in the current line share that line.
        var tolerance = Math.Max(
            1.5,
            words.Average(word => word.BoundingBox.Height) * 0.45);
        // Words are read top-down by descending bottom. A word beyond the tolerance closes the
        // current line and starts a new one.
        var ordered = words.OrderByDescending(word => word.BoundingBox.Bottom).ToList();
        var lines = new List<PdfTextLine>();
        var current = new List<global::UglyToad.PdfPig.Content.Word>();
        double? currentBottom = null;
        void AddLine()
        {
            if (current.Count == 0) return;
            // Within a line, words are ordered left to right and joined with single spaces. A line
            // that is empty after cleanup is dropped.
            var text = ReadableText(string.Join(
                ' ',
                current.OrderBy(word => word.BoundingBox.Left)
                    .Select(word => word.Text)));
            if (text.Length > 0)
            {
                lines.Add(new PdfTextLine(
                    text,
                    current.Min(word => word.BoundingBox.Left),
                    current.Max(word => word.BoundingBox.Right),
                    current.Min(word => word.BoundingBox.Bottom),
                    current.Max(word => word.BoundingBox.Top)));
            }
        }

        foreach (var word in ordered)
        {
            var bottom = word.BoundingBox.Bottom;
            if (currentBottom is not null &&
                Math.Abs(bottom - currentBottom.Value) > tolerance)
            {
                AddLine();
                current.Clear();
                currentBottom = null;
            }
            current.Add(word);
            currentBottom ??= bottom;
        }
        AddLine();
        return lines;
    }

    /// <summary>
    /// wordCount is shared across all pages, so the word limit applies to the whole document. Each
    /// word after the first on a page also counts one character for its joining space.
    /// </summary>
    private static List<global::UglyToad.PdfPig.Content.Word> CollectWords(
        Page page,
        ref int extracted,
        ref int wordCount)
    {
        var words = new List<global::UglyToad.PdfPig.Content.Word>();
        foreach (var word in page.GetWords())
        {
            wordCount++;
            ImportComplexity.EnsurePdfWords(wordCount);
            var addedLength = word.Text.Length + (words.Count > 0 ? 1 : 0);
            ImportComplexity.AddExtractedCharacters(ref extracted, addedLength);
            words.Add(word);
        }
        return words;
    }

    /// <summary>
    /// Trims the text, turns non-breaking spaces into ordinary spaces, and expands the Latin
    /// ligatures ff, fi, fl, ffi and ffl into plain letters.
    /// </summary>
    private static string ReadableText(string text)
    {
        return text.Trim()
            .Replace('\u00a0', ' ')
            .Replace("ﬀ", "ff", StringComparison.Ordinal)
            .Replace("ﬁ", "fi", StringComparison.Ordinal)
            .Replace("ﬂ", "fl", StringComparison.Ordinal)
            .Replace("ﬃ", "ffi", StringComparison.Ordinal)
            .Replace("ﬄ", "ffl", StringComparison.Ordinal);
    }

    /// <summary>
    /// Boundary lines are headings, scene breaks and page numbers. They always stand alone and are
    /// left out of the margin measurement.
    /// </summary>
    private static bool IsBoundary(string text) =>
        Heading.IsMatch(text) ||
        NumberedHeading.IsMatch(text) ||
        SceneBreak.IsMatch(text) ||
        PageNumber.IsMatch(text);
}
