/*
 * Centers scene-break lines by inserting two invisible elements into each rendered line, one at
 * its start and one at its end, leaving the document text unchanged. GetFirstInterestedOffset
 * leads the generator to the line start and then to its end, and ConstructElement turns each of
 * those offsets into a gap element. The gap widths come from GapsFor, which measures a line once
 * and caches the result until StartGeneration clears it. Lines inside code fences are skipped in
 * both steps.
 */
using System.Reflection;

namespace Belretor.Desktop.Editing;

/// <summary>
/// Centers scene-break lines by adding empty gaps before and after their text, without altering the document.
/// </summary>
public sealed class SceneBreakCentering : AvaloniaEdit.Rendering.VisualLineElementGenerator
{
    /// <summary>Cached scan of the document's code fences.</summary>
    private readonly CodeFenceMap fences = new();
    /// <summary>
    /// When false, GetFirstInterestedOffset reports no offsets, so no gaps are generated and scene
    /// breaks render at their normal position.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Read by reflection from TextView's non-public field. It is null when the field is absent,
    /// and ColumnWidth then falls back to the view's bounds.
    /// </summary>
    private static readonly FieldInfo? AvailableSize = typeof(AvaloniaEdit.Rendering.TextView)
        .GetField("_lastAvailableSize", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Line start offset and gaps from the last GapsFor call; -1 means nothing is cached.
    /// </summary>
    private int measuredLine = -1; private Gaps measured;

    public override int GetFirstInterestedOffset(int startOffset)
    {
        if (!Enabled) return -1;
        var document = CurrentContext.Document;
        if (document.TextLength == 0 || startOffset > document.TextLength) return -1;
        var line = document.GetLineByOffset(Math.Min(startOffset, document.TextLength));
        // Scene-break text inside a code fence is left alone.
        if (InFence(line) || !ManuscriptFormat.IsSceneBreak(document.GetText(line.Offset, line.Length))) return -1;

        // Offer the line start first, then the line end, so both gaps are generated.
        if (startOffset <= line.Offset) return line.Offset;
        return startOffset <= line.EndOffset ? line.EndOffset : -1;
    }

    public override AvaloniaEdit.Rendering.VisualLineElement? ConstructElement(int offset)
    {
        var document = CurrentContext.Document;
        var line = document.GetLineByOffset(Math.Min(offset, document.TextLength));
        var text = document.GetText(line.Offset, line.Length);
        // The generator's checks are repeated here because only the exact line start or line end
        // may produce a gap; any other offset gets null.
        if (InFence(line) || !ManuscriptFormat.IsSceneBreak(text)
            || (offset != line.Offset && offset != line.EndOffset)) return null;
        var gaps = GapsFor(line, text);
        return new SceneBreakGapElement(
            offset == line.Offset ? gaps.Leading : gaps.Trailing, gaps.Height, gaps.Baseline);
    }

    public override void StartGeneration(AvaloniaEdit.Rendering.ITextRunConstructionContext context)
    { measuredLine = -1; base.StartGeneration(context); }

    private bool InFence(AvaloniaEdit.Document.DocumentLine line)
    {
        var document = CurrentContext.Document;
        return document is not null && CodeFences.Contains(fences.Read(document), line.Offset);
    }

    private Gaps GapsFor(AvaloniaEdit.Document.DocumentLine line, string text)
    {
        // The leading and trailing gaps of one line come from two separate ConstructElement calls,
        // so the second call reuses the first measurement.
        if (measuredLine == line.Offset) return measured;
        measuredLine = line.Offset;
        var properties = CurrentContext.GlobalTextRunProperties;
        var column = ColumnWidth(CurrentContext.TextView);
        var inner = text.Trim();
        var prefix = text.Length - text.TrimStart().Length;
        var mark = Format(inner, properties);
        var markWidth = mark.WidthIncludingTrailingWhitespace;
        var leftWidth = prefix == 0 ? 0 : Format(text[..prefix], properties).WidthIncludingTrailingWhitespace;
        var hiddenWidth = Format(text, properties).WidthIncludingTrailingWhitespace;
        var trailingWidth = Math.Max(0, hiddenWidth - leftWidth - markWidth);
        // One pixel is held back from the column width. Example: a column of 601 gives 600
        // available; a mark 40 wide with no surrounding whitespace gets idealCenter (600 - 40) / 2
        // = 280, leading 280, and trailing 600 - 280 - 40 = 280.
        var available = Math.Max(0, column - 1);
        var idealCenter = Math.Max(0, available - markWidth) / 2;
        var leading = Math.Max(0, idealCenter - leftWidth);
        // The trailing gap fills whatever the line's own text and the leading gap leave over. Both
        // gaps clamp to zero when the mark is wider than the column.
        var trailing = Math.Max(0, available - leading - leftWidth - markWidth - trailingWidth);
        measured = new(leading, trailing, Math.Max(1, mark.Height), mark.Baseline);
        return measured;
    }

    private static Avalonia.Media.TextFormatting.TextLine Format(
        string text, Avalonia.Media.TextFormatting.TextRunProperties properties) =>
        AvaloniaEdit.Rendering.FormattedTextElement.PrepareText(
            Avalonia.Media.TextFormatting.TextFormatter.Current, text, properties)!;

    /// <summary>
    /// Tries the last measured available width, then the rendered bounds, then the declared Width,
    /// ignoring widths outside 1 to 32,000. With nothing usable it returns 0, which makes both gaps
    /// zero.
    /// </summary>
    private static double ColumnWidth(AvaloniaEdit.Rendering.TextView view) =>
        AvailableSize?.GetValue(view) is Avalonia.Size available && available.Width is > 1 and < 32_000 ? available.Width :
        view.Bounds.Width is > 1 and < 32_000 ? view.Bounds.Width :
        double.IsFinite(view.Width) ? view.Width : 0;

    /// <summary>
    /// Widths of the empty gaps before and after the scene-break text, plus the line height and baseline;
    /// the document text itself is not changed.
    /// </summary>
    private readonly record struct Gaps(double Leading, double Trailing, double Height, double Baseline);
}

/// <summary>An element that covers no document text and draws nothing, but takes up the given width.</summary>
internal sealed class SceneBreakGapElement(double width, double height, double baseline) :
    AvaloniaEdit.Rendering.VisualLineElement(1, 0)
{
    public override bool HandlesLineBorders => true;
    /// <summary>
    /// Returning -1 offers no caret stop inside the gap, which covers no document text.
    /// </summary>
    public override int GetNextCaretPosition(int visualColumn, AvaloniaEdit.Document.LogicalDirection direction,
        AvaloniaEdit.Document.CaretPositioningMode mode) => -1;
    public override Avalonia.Media.TextFormatting.TextRun CreateTextRun(int startVisualColumn, AvaloniaEdit.Rendering.ITextRunConstructionContext context)
        => new SceneBreakGap(width, height, baseline, TextRunProperties);
}

internal sealed class SceneBreakGap(double width, double height, double baseline,
    Avalonia.Media.TextFormatting.TextRunProperties properties) : Avalonia.Media.TextFormatting.DrawableTextRun
{
    public override Avalonia.Size Size { get; } = new(Math.Max(0, width), Math.Max(1, height));
    public override double Baseline { get; } = baseline;
    public override Avalonia.Media.TextFormatting.TextRunProperties Properties { get; } = properties;
    public override void Draw(Avalonia.Media.DrawingContext drawingContext, Avalonia.Point origin) { }
}
