using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Belretor.Contract.Schema;

/// <summary>
/// Regex matchers encoding the fixed markdown conventions the schema relies on.
/// </summary>
public static partial class MarkdownConventions
{
    // ---- Chapter headings -------------------------------------------------------

    // "# 3. The Ashwood Road" / "## 5. Title".
    [GeneratedRegex(@"^#+\s+(.+)$", RegexOptions.Multiline)]
    private static partial Regex HeadingLineRegex();

    // "Chapter N" / "Prologue" / "Epilogue" at the start of a heading.
    [GeneratedRegex(@"^Chapter\s+(\d+)\s*[-–—:]?\s*(.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex ChapterHeadingRegex();

    // A bare "Chapter N" / "Prologue" / "Epilogue" line (prose heading form).
    [GeneratedRegex(@"^\s*(?:#+\s*)?(?:Chapter\s+\d+|Prologue\b|Epilogue\b)\b", RegexOptions.IgnoreCase)]
    private static partial Regex BareChapterHeadingRegex();

    // Zero-width point before a line that starts with "Chapter N", "Prologue",
    // "Epilogue" or a single "# " heading, at most 80 further characters long.
    [GeneratedRegex(@"(?=^\s*(?:Chapter\s+\d+|Prologue\b|Epilogue\b|# [^#\n]+)[^\n]{0,80}$)", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex NewlineChapterRegex();

    // Zero-width point before a line holding a single "# " heading.
    [GeneratedRegex(@"(?=^# [^#\n]+$)", RegexOptions.Multiline)]
    internal static partial Regex TopLevelHeadingRegex();

    /// <summary>
    /// Each "**" pair is removed, so "***" leaves a single "*".
    /// </summary>
    public static string StripBoldMarkers(string text) =>
        text.Replace("**", "", StringComparison.Ordinal);

    public static bool IsHeadingLine(string line, out int level, out string content)
    {
        var match = HeadingLineRegex().Match(line);
        if (!match.Success)
        {
            level = 0;
            content = string.Empty;
            return false;
        }

        // Level is the count of leading '#' characters, so "## 5. Title" gives level 2 and content
        // "5. Title".
        level = match.Value.TakeWhile(c => c == '#').Count();
        content = match.Groups[1].Value;
        return true;
    }

    /// <summary>
    /// Blank or whitespace-only lines are rejected before the regex runs.
    /// </summary>
    public static bool IsNewlineChapterHeading(string line) =>
        !string.IsNullOrWhiteSpace(line) && NewlineChapterRegex().IsMatch(line);

    public static bool IsBareChapterHeading(string line) =>
        BareChapterHeadingRegex().IsMatch(line);

    public static bool TryMatchChapterHeading(string content, out string? number, out string? title)
    {
        // Both outputs stay null when nothing matches.
        number = null;
        title = null;

        // The numbered form is tried first. "Chapter 3 — The Ashwood Road" gives number "3" and
        // title "The Ashwood Road", and "Chapter 3" alone gives an empty title.
        var match = ChapterHeadingRegex().Match(content.Trim());
        if (match.Success)
        {
            number = match.Groups[1].Value;
            title = match.Groups[2].Value.Trim();
            return true;
        }

        // Prologue and Epilogue match only as the whole trimmed content, in any case. They report
        // a lowercase word as the number and an empty title.
        if (string.Equals(content.Trim(), "Prologue", StringComparison.OrdinalIgnoreCase))
        {
            number = "prologue";
            title = string.Empty;
            return true;
        }

        if (string.Equals(content.Trim(), "Epilogue", StringComparison.OrdinalIgnoreCase))
        {
            number = "epilogue";
            title = string.Empty;
            return true;
        }

        return false;
    }

    // A numbered list item: "1. Title" or "12) Title".
    [GeneratedRegex(@"^(\d+)(?=[.)]\s)")]
    private static partial Regex NumberedItemRegex();
}
