/*
 * Hides the backtick lines that mark code fences in an AvaloniaEdit text view while leaving the
 * code between them visible. CodeFenceMap supplies fence spans, and IsMarker tests each line
 * against them. For a marker run, Plan works out how far to hide and which whole lines to
 * collapse. Rebuild collapses every such run up front when the view, its document or the text
 * changes. ConstructElement then replaces the hidden text with a zero-width element during layout.
 * Release expands every collapsed section before each rebuild and on detach.
 */
using Avalonia;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace Belretor.Desktop.Editing;

/// <summary>Hides backtick runs only where they delimit code.</summary>
public sealed class CodeFenceMarkers : VisualLineElementGenerator, ITextViewConnect
{
    /// <summary>
    /// Supplies the fence spans that IsMarker checks lines against; it is read at each layout query
    /// and at each rebuild.
    /// </summary>
    private readonly CodeFenceMap fences = new();
    /// <summary>
    /// Sections this generator has collapsed, kept so Release can expand them and EnsureCollapsed
    /// can skip a range that is already collapsed.
    /// </summary>
    private readonly List<CollapsedLineSection> collapsed = [];
    private TextView? view;
    /// <summary>
    /// Tracked apart from the view's current document so Hook can unsubscribe from the old document
    /// when the view swaps documents.
    /// </summary>
    private TextDocument? hooked;
    private bool enabled = true;
    /// <summary>
    /// Stops Rebuild from running again while it is already rebuilding.
    /// </summary>
    private bool rebuilding;
    public bool Enabled
    {
        get => enabled;
        set
        {
            if (enabled == value) return;
            enabled = value;
            if (view is null) return;
            // Rebuild releases its sections first, so disabling shows every hidden line again; the
            // redraw makes the view ask for elements again.
            Rebuild(view);
            view.Redraw();
        }
    }

    public void AddToTextView(TextView textView)
    {
        if (view == textView) return;
        // Attaching to a new view first removes the handlers and collapsed sections left on the
        // previous one.
        Detach();
        view = textView;
        textView.DocumentChanged += DocumentChanged;
        Hook(textView.Document);
        Rebuild(textView);
    }

    public void RemoveFromTextView(TextView textView)
    {
        if (view != textView) return;
        Detach();
    }

    /// <summary>
    /// Reports where the next hidden region can begin: the start of a marker line, or the end of a
    /// line whose next line is a marker, so the element can also swallow the line break. A return
    /// of -1 means nothing more is hidden on this line.
    /// </summary>
    public override int GetFirstInterestedOffset(int startOffset)
    {
        if (!enabled || CurrentContext.Document is not { TextLength: > 0 } document) return -1;
        var spans = fences.Read(document);
        if (spans.Count == 0 || startOffset > document.TextLength) return -1;
        var line = document.GetLineByOffset(Math.Min(startOffset, document.TextLength));
        if (startOffset <= line.Offset && IsMarker(document, spans, line)) return line.Offset;
        var next = line.NextLine;
        return next is not null && IsMarker(document, spans, next) && startOffset <= line.EndOffset
            ? line.EndOffset
            : -1;
    }

    public override VisualLineElement? ConstructElement(int offset)
    {
        if (!enabled || CurrentContext.Document is not { } document) return null;
        // Plan returns null unless offset is exactly a marker line's start or the end of the line
        // before one.
        if (Plan(document, fences.Read(document), offset) is not { } planned) return null;
        if (planned.CollapseFrom is { } start && planned.CollapseTo is { } end)
            EnsureCollapsed(CurrentContext.TextView, start, end);
        var length = planned.ElementEnd - offset;
        return length <= 0 ? null : new HiddenFenceMarker(length);
    }

    private void DocumentChanged(object? sender, DocumentChangedEventArgs e)
    {
        Hook(e.NewDocument);
        if (sender is TextView text) Rebuild(text);
    }

    private void TextChanged(object? sender, DocumentChangeEventArgs e)
    {
        if (view is not null) Rebuild(view);
    }

    private void Hook(TextDocument? document)
    {
        if (hooked == document) return;
        if (hooked is not null) hooked.Changed -= TextChanged;
        hooked = document;
        if (hooked is not null) hooked.Changed += TextChanged;
    }

    private void Detach()
    {
        if (view is not null) view.DocumentChanged -= DocumentChanged;
        Hook(null);
        Release();
        view = null;
    }

    /// <summary>
    /// Walks every line and collapses each marker run it finds from that line's start or end. It
    /// clears earlier sections first, so the result reflects only the current text.
    /// </summary>
    private void Rebuild(TextView textView)
    {
        if (rebuilding) return;
        rebuilding = true;
        try
        {
            Release();
            if (!enabled || textView.Document is not { TextLength: > 0 } document) return;
            var spans = fences.Read(document);
            if (spans.Count == 0) return;
            for (var line = document.GetLineByNumber(1); line is not null; line = line.NextLine)
            {
                if (Plan(document, spans, line.Offset) is { } start) Collapse(textView, start);
                else if (Plan(document, spans, line.EndOffset) is { } end) Collapse(textView, end);
            }
        }
        finally
        {
            rebuilding = false;
        }
    }

    private void Collapse(TextView textView, Hide planned)
    {
        if (planned.CollapseFrom is { } start && planned.CollapseTo is { } end)
            EnsureCollapsed(textView, start, end);
    }

    private void EnsureCollapsed(TextView textView, DocumentLine start, DocumentLine end)
    {
        if (start.LineNumber > end.LineNumber) return;
        // Walks backwards so RemoveAt does not skip entries while pruning sections that were
        // expanded elsewhere.
        for (var index = collapsed.Count - 1; index >= 0; index--)
        {
            var section = collapsed[index];
            if (!section.IsCollapsed)
            {
                collapsed.RemoveAt(index);
                continue;
            }
            if (section.Start == start && section.End == end) return;
        }
        collapsed.Add(textView.CollapseLines(start, end));
    }

    private void Release()
    {
        foreach (var section in collapsed) section.Uncollapse();
        collapsed.Clear();
    }

    private static bool IsMarker(TextDocument document, IReadOnlyList<CodeFences.Span> map, DocumentLine line) =>
        CodeFences.IsMarkerLine(map, line.Offset, line.EndOffset, document.GetText(line.Offset, line.Length));

    private static Hide? Plan(TextDocument document, IReadOnlyList<CodeFences.Span> map, int offset)
    {
        if (document.TextLength == 0 || offset > document.TextLength) return null;
        var line = document.GetLineByOffset(Math.Min(offset, document.TextLength));
        DocumentLine marker;
        var first = false;
        if (offset == line.Offset && IsMarker(document, map, line))
        {
            marker = line;
            first = true;
        }
        else if (offset == line.EndOffset && line.NextLine is { } following && IsMarker(document, map, following))
        {
            marker = following;
        }
        else
        {
            return null;
        }

        var last = marker;
        while (last.NextLine is { } next && IsMarker(document, map, next)) last = next;
        var noContent = first ? marker.NextLine : marker;
        var noLast = last;
        // A single marker line reached from its own start has nothing after it to collapse, so
        // only the inline element hides it.
        if (noContent is null || noContent.LineNumber > last.LineNumber)
        {
            noLast = null;
            noContent = null;
        }

        // An empty range yields no plan.
        return last.EndOffset <= offset ? null : new(last.EndOffset, noContent, noLast);
    }

    private readonly record struct Hide(int ElementEnd, DocumentLine? CollapseFrom, DocumentLine? CollapseTo);
}

/// <summary>
/// Takes one visual column but covers documentLength characters. HandlesLineBorders lets it extend
/// across line breaks.
/// </summary>
internal sealed class HiddenFenceMarker(int documentLength) : VisualLineElement(1, documentLength)
{
    public override bool HandlesLineBorders => true;
    /// <summary>
    /// Returning -1 keeps the caret from stopping inside the hidden text.
    /// </summary>
    public override int GetNextCaretPosition(int visualColumn, LogicalDirection direction, CaretPositioningMode mode) => -1;
    public override Avalonia.Media.TextFormatting.TextRun CreateTextRun(int startVisualColumn, ITextRunConstructionContext context) =>
        new HiddenFenceRun(TextRunProperties);
}

/// <summary>
/// A run of zero width and one unit of height that draws nothing, so the hidden fence takes no
/// space on screen.
/// </summary>
internal sealed class HiddenFenceRun : Avalonia.Media.TextFormatting.DrawableTextRun
{
    public HiddenFenceRun(Avalonia.Media.TextFormatting.TextRunProperties properties)
    {
        Size = new(0, 1);
        Baseline = 1;
        Properties = properties;
    }

    public override Size Size { get; }
    public override double Baseline { get; }
    public override Avalonia.Media.TextFormatting.TextRunProperties Properties { get; }
    public override void Draw(DrawingContext drawingContext, Point origin)
    {
    }
}
