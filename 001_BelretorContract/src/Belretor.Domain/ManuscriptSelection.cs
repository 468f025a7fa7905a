using System;
using System.Text.RegularExpressions;

namespace Belretor.Domain;

/// <summary>
/// A text selection as an assistant talk sees it: an optional character span into the slice the
/// talk was opened against, and the text itself. The excerpt is what a suggestion must match;
/// the span is how the surface maps a suggestion back onto its slice (null when the excerpt could
/// not be found in the draft).
/// </summary>
public readonly record struct ResolvedSelection(int? Start, int? End, string? Excerpt)
{
    /// <summary>
    /// All parts null, which Resolve uses to mean the whole chapter.
    /// </summary>
    public static ResolvedSelection None => new(null, null, null);

    /// <summary>
    /// An empty span, where start equals end, counts as no span.
    /// </summary>
    public bool HasSpan => Start is not null && End is not null && Start != End;
}

/// <summary>Pure rules for turning a surface selection into an assistant excerpt.</summary>
public static partial class ManuscriptSelection
{
    /// <summary>
    /// Longest excerpt carried through work and passed to the assistant, in characters. A drag
    /// selection swallows paragraph breaks and stray markdown markers; this keeps what is sent
    /// short and legible. Longer selections are truncated at the edge, never rewritten.
    /// </summary>
    public const int ExcerptLimit = 160;

    /// <summary>
    /// Longer cap for a passage <i>quoted</i> into conversation. A bounded cut, not a summary:
    /// the quote is what the author had highlighted, trimmed at the edge.
    /// </summary>
    public const int QuoteLimit = 280;

    /// <summary>
    /// Clamps a span to the draft's bounds and normalises reversed ends. A suggestion or
    /// selection span may outlive the markdown it points into once the draft changes.
    /// </summary>
    public static (int Start, int End) ClampSpan(string markdown, int start, int end)
    {
        System.ArgumentNullException.ThrowIfNull(markdown);
        // Reversed ends are swapped before clamping. For example, ("hello", 7, -2) gives (0, 5).
        int low = Math.Clamp(Math.Min(start, end), 0, markdown.Length);
        int high = Math.Clamp(Math.Max(start, end), 0, markdown.Length);
        return (low, high);
    }

    /// <summary>True when the two ends differ, i.e. something is selected.</summary>
    public static bool HasSelection(int start, int end) => start != end;

    /// <summary>
    /// Resolves a recorded span + quote against the draft as it is now.
    /// <list type="bullet">
    ///   <item>Span present and still matching the quote → that slice (clamped to the draft).</item>
    ///   <item>Span missing, empty or stale but quote present → the quote's own location in the
    ///   draft nearest to the old start; on a tie the lower offset wins. If the quote is found
    ///   nowhere, it comes back without a span.</item>
    ///   <item>Quote absent and no usable span → <see cref="ResolvedSelection.None"/> (whole chapter).</item>
    /// </list>
    /// A fresh draft selection should call <see cref="Slice"/> directly instead.
    /// </summary>
    public static ResolvedSelection Resolve(string markdown, int? start, int? end, string? excerpt)
    {
        System.ArgumentNullException.ThrowIfNull(markdown);
        // A whitespace-only excerpt is treated as absent, so it never becomes a quote to search
        // for.
        excerpt = string.IsNullOrWhiteSpace(excerpt) ? null : excerpt;

        // 1. The recorded span still matches the quote — the common case for an unchanged slice.
        if (start is int s && end is int e && s != e
            && TrySlice(markdown, s, e, excerpt, out var direct))
            return direct;

        // 2. The quote alone: find where the passage now lives, nearest the old position.
        if (excerpt is null) return ResolvedSelection.None;
        // With no recorded start, distance is measured from offset 0, so the earliest occurrence
        // wins.
        return Locate(markdown, excerpt, start ?? 0);
    }

    /// <summary>
    /// Whether a slice of the draft and a highlighted passage are the same writing once markdown
    /// markers (**, *, ~~, `, &lt;u&gt;) are removed and whitespace is collapsed.
    /// </summary>
    public static bool SamePassage(string markdownSlice, string highlighted)
    {
        string plain = Plain(highlighted), rawPlain = Plain(markdownSlice);
        // Empty plain text never matches. A highlight made only of markers or whitespace cannot
        // confirm a span.
        return plain.Length > 0 && rawPlain == plain;
    }

    /// <summary>
    /// Only a forward, in-range span takes the first branch. A reversed span lands in the else
    /// branch, where ClampSpan swaps its ends.
    /// </summary>
    private static bool TrySlice(string markdown, int start, int end, string? excerpt, out ResolvedSelection resolved)
    {
        // With no excerpt there is nothing to check the span against, so the slice itself is taken;
        // otherwise the span is only trusted when it still holds the quoted passage.
        if (start >= 0 && end <= markdown.Length && end > start)
        {
            string slice = Slice(markdown, start, end);
            if (excerpt is null || SamePassage(slice, excerpt))
            {
                // When an excerpt is given it is returned instead of the slice, so markers present
                // in the draft but not in the quote do not leak into the excerpt.
                resolved = new ResolvedSelection(start, end, excerpt ?? slice);
                return true;
            }
        }
        // Out of range after edits shortened the draft — clamp and compare the clamped slice.
        else
        {
            var (clampedStart, clampedEnd) = ClampSpan(markdown, start, end);
            if (clampedStart != clampedEnd)
            {
                string slice = Slice(markdown, clampedStart, clampedEnd);
                if (excerpt is null || SamePassage(slice, excerpt))
                {
                    resolved = new ResolvedSelection(clampedStart, clampedEnd, excerpt ?? slice);
                    return true;
                }
            }
        }

        resolved = default;
        return false;
    }

    private static ResolvedSelection Locate(string markdown, string excerpt, int near)
    {
        // Exact raw quote first.
        string needle = excerpt;
        int at = NearestIndex(markdown, needle, near);
        if (at < 0)
        {
            // Tolerate a trimmed copy from either side.
            needle = excerpt.Trim();
            // After the trimmed fallback, needle is the trimmed text, so the span below covers the
            // trimmed length only.
            at = needle.Length == 0 ? -1 : NearestIndex(markdown, needle, near);
        }

        if (at < 0)
        {
            // The words exist nowhere now — hand back the recorded passage without a span rather
            // than inventing a place for it.
            return new ResolvedSelection(null, null, excerpt);
        }

        return new ResolvedSelection(at, at + needle.Length, needle);
    }

    private static int NearestIndex(string markdown, string needle, int near)
    {
        // A needle longer than the draft cannot match. This check also keeps the loop bound below
        // from going negative.
        if (needle.Length == 0 || needle.Length > markdown.Length) return -1;

        int best = -1, bestDistance = int.MaxValue;
        int search = 0;
        while (search <= markdown.Length - needle.Length)
        {
            int at = markdown.IndexOf(needle, search, StringComparison.Ordinal);
            if (at < 0) break;
            int distance = Math.Abs(at - near);
            // Hits arrive in ascending order, so on a tie the earlier offset is kept. For example,
            // with near 10, hits at 6 and 14 give 6.
            if (distance < bestDistance || (distance == bestDistance && (best < 0 || at < best)))
            {
                best = at;
                bestDistance = distance;
            }

            // Advancing by one, not by the needle length, finds overlapping hits. For example,
            // "aa" is found at 0 and 1 in "aaa".
            search = at + 1;
        }

        return best;
    }

    /// <summary>Text with markdown markers stripped and whitespace collapsed.</summary>
    private static string Plain(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        string stripped = UnderlineTags().Replace(
            text.Replace("**", "").Replace("~~", "").Replace("`", ""), "");
        // Once "**" is gone, every remaining asterisk is dropped, emphasis or not. Single "~" and
        // "_" are not stripped, so they must match as written.
        stripped = stripped.Replace("*", "");
        // Collapsing whitespace lets a paragraph break in the slice match a single space in the
        // quote.
        return RunsOfWhitespace().Replace(stripped, " ").Trim();
    }

    /// <summary>
    /// The result runs from just after the blank line before the selection to the start of the
    /// blank line after it, or to the draft edges when there is none. For example, "a\n\nbc\n\nd"
    /// with (3,4) gives (3,5).
    /// </summary>
    public static (int Start, int End) ParagraphBounds(string markdown, int selectionStart, int selectionEnd)
    {
        System.ArgumentNullException.ThrowIfNull(markdown);
        var (start, end) = ClampSpan(markdown, selectionStart, selectionEnd);

        int paragraphStart = 0;
        int previousBlank = LastBlankLineEnd(markdown, start);
        if (previousBlank >= 0) paragraphStart = previousBlank;

        int paragraphEnd = markdown.Length;
        int nextBlank = NextBlankLineStart(markdown, end);
        if (nextBlank >= 0) paragraphEnd = nextBlank;

        return (paragraphStart, paragraphEnd);
    }

    /// <summary>
    /// Clamping means a stale span never throws here. It only shortens the slice.
    /// </summary>
    public static string Slice(string markdown, int start, int end)
    {
        var (from, to) = ClampSpan(markdown, start, end);
        return markdown[from..to];
    }

    public static string Excerpt(string markdown, int maxChars = ExcerptLimit)
    {
        if (string.IsNullOrWhiteSpace(markdown)) return "";
        // Whitespace is collapsed before measuring, so a line break counts as one character toward
        // the limit.
        string text = RunsOfWhitespace().Replace(markdown.Trim(), " ");
        if (text.Length <= maxChars) return text;
        // The ellipsis is added after the cut, so the result can be maxChars + 1 long. For
        // example, a 200-character text with the limit 160 gives at most 160 characters plus "…".
        return text[..maxChars].TrimEnd() + "…";
    }

    /// <summary>
    /// Index just past the nearest blank-line boundary before <paramref name="before"/>, or -1 at
    /// the draft's top. Both LF and CRLF blank lines count.
    /// </summary>
    private static int LastBlankLineEnd(string text, int before)
    {
        if (before <= 0) return -1;
        int limit = Math.Min(before, text.Length);
        int crlfBlank = text.LastIndexOf("\r\n\r\n", limit, StringComparison.Ordinal);
        int lfBlank = text.LastIndexOf("\n\n", limit, StringComparison.Ordinal);
        if (crlfBlank < 0 && lfBlank < 0) return -1;
        // A CRLF blank line contains no "\n\n", so the two searches never hit the same break. The
        // later one wins, skipping its 4 or 2 characters.
        return crlfBlank > lfBlank ? crlfBlank + 4 : lfBlank + 2;
    }

    private static int NextBlankLineStart(string text, int after)
    {
        if (after >= text.Length) return -1;
        int crlfBlank = text.IndexOf("\r\n\r\n", after, StringComparison.Ordinal);
        int lfBlank = text.IndexOf("\n\n", after, StringComparison.Ordinal);
        if (crlfBlank < 0) return lfBlank;
        // Whichever blank line comes first, LF or CRLF, ends the paragraph.
        return lfBlank < 0 ? crlfBlank : Math.Min(crlfBlank, lfBlank);
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex RunsOfWhitespace();

    [GeneratedRegex(@"</?u>", RegexOptions.IgnoreCase)]
    private static partial Regex UnderlineTags();
}
