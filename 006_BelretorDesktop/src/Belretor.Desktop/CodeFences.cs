using AvaloniaEdit.Document;

namespace Belretor.Desktop.Editing;

/// <summary>
/// The half-open spans of a plain-text document that are fenced code.
///
/// CommonMark's two goals stop this running in the document: plain text carries no
/// nesting to remember, and trailing information is not a language tag. A fence that
/// never closes runs to the end of the document, which is what a person reading what
/// they wrote expects rather than a silent lapse back into prose. A fence inside generated
/// prose is still only an approximation of Markdown: generation intent has no byte range
/// in the body.
/// </summary>
public static class CodeFences
{
    /// <summary>
    /// A viewer-local view of which fenced spans are closed. The body remains the source;
    /// this carries no generation intent for those bytes.
    /// </summary>
    public readonly record struct Span(int Start, int End, bool Closed = false);

    /// <summary>All fenced spans in the document, in document order.</summary>
    public static IReadOnlyList<Span> Find(string text)
    {
        text ??= "";
        var spans = new List<Span>();
        var glyph = '\0';
        var width = 0;
        var opened = 0;

        for (var i = 0; i <= text.Length;)
        {
            var end = i;
            while (end < text.Length && text[end] is not ('\n' or '\r'))
                end++;

            var line = text.AsSpan(i, end - i);
            var fence = FenceMarker(line);
            if (glyph == '\0')
            {
                // Prose before an opening fence belongs to the prose.
                if (fence is { Length: >= 3 } opening && !ManuscriptFormat.IsSceneBreak(line.ToString()))
                {
                    glyph = opening.Glyph;
                    width = opening.Length;
                    opened = i;
                }
            }
            else if (fence is { } closing && closing.Glyph == glyph
                     && closing.Length >= width && closing.BlankRemainder
                     && !ManuscriptFormat.IsSceneBreak(line.ToString()))
            {
                // A fence of swapped glyph, shorter width, or non-whitespace remainder
                // stays inside the passage as literal text, as CommonMark resolves it.
                spans.Add(new Span(opened, end, Closed: true));
                glyph = '\0';
            }

            if (end >= text.Length)
                break;
            i = end;
            if (text[i] == '\r')
                i++;
            if (i < text.Length && text[i] == '\n')
                i++;
        }

        if (glyph != '\0')
            spans.Add(new Span(opened, text.Length));
        return spans;
    }

    public static bool Contains(IReadOnlyList<Span> spans, int offset)
    {
        foreach (var span in spans)
        {
            if (offset >= span.Start && offset < span.End)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The fence's own lines, which stay visible so the person can still find their place.
    /// This is exact from the span start to a closing line, but at the open end of an
    /// unfinished span it is only a heuristic leading fence marker.
    /// </summary>
    public static bool IsMarkerLine(IReadOnlyList<Span> spans, int lineStart, int lineEnd, ReadOnlySpan<char> line)
    {
        foreach (var span in spans)
        {
            if (lineEnd <= span.Start || lineStart >= span.End)
                continue;
            if (lineStart == span.Start)
                return true;
            if (span.Closed && lineEnd == span.End)
            {
                var fence = FenceMarker(line);
                if (fence is not null && fence.Value.BlankRemainder)
                    return true;
            }
        }
        return false;
    }

    /// <summary>A fence line is at most three spaces of indent and three or more of ` or ~.</summary>
    private readonly record struct FenceMarkerMatch(char Glyph, int Length, bool BlankRemainder);

    private static FenceMarkerMatch? FenceMarker(ReadOnlySpan<char> line)
    {
        var i = 0;
        while (i < line.Length && i < 3 && line[i] == ' ')
            i++;
        if (i >= line.Length || line[i] is not ('`' or '~'))
            return null;

        var glyph = line[i];
        var start = i;
        while (i < line.Length && line[i] == glyph)
            i++;
        var width = i - start;
        if (width < 3)
            return null;

        for (var j = i; j < line.Length; j++)
        {
            if (!char.IsWhiteSpace(line[j]))
                return new FenceMarkerMatch(glyph, width, false);
        }
        return new FenceMarkerMatch(glyph, width, true);
    }
}

/// <summary>
/// Which fenced spans one offered version of the text decided, reused while the editor's
/// colouring, the gutter's passage threads, and its wash ask about the same unchanged
/// version rather than each recomputing the map.
/// </summary>
public sealed class CodeFenceMap
{
    private IReadOnlyList<CodeFences.Span> spans = Array.Empty<CodeFences.Span>();
    private AvaloniaEdit.Document.ITextSourceVersion? version;

    public IReadOnlyList<CodeFences.Span> Read(TextDocument document)
    {
        var current = document.Version;
        if (ReferenceEquals(version, current))
            return spans;
        version = current;
        spans = CodeFences.Find(document.Text);
        return spans;
    }
}
