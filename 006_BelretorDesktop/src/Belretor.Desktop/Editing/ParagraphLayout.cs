/*
 * Adds first-line indents and paragraph spacing to AvaloniaEdit visual lines without touching the
 * text. It inserts gap elements that take one visual column but no document characters.
 * GetFirstInterestedOffset scans forward to the next line start needing an indent or line end
 * needing spacing, and ConstructElement builds the gap at that offset. Lines that are blank, scene
 * breaks or inside code fences get nothing.
 */
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;

namespace Belretor.Desktop.Editing;
/// <summary>Typographic paragraph treatment without changing the document.</summary>
public sealed class ParagraphLayout : VisualLineElementGenerator
{
    private readonly CodeFenceMap fences = new();

    public double FirstLineIndentEm { get; set; }
    public double ParagraphSpacingEm { get; set; }

    public void Configure(EditorOptions options)
    {
        FirstLineIndentEm = options.FirstLineIndentEm;
        ParagraphSpacingEm = options.ParagraphSpacingEm;
    }

    public override int GetFirstInterestedOffset(int startOffset)
    {
        var document = CurrentContext.Document;
        // Returning -1 tells the text view that no element follows.
        if (document.TextLength == 0 || startOffset > document.TextLength) return -1;
        // With both settings off, no line can want a gap.
        if (FirstLineIndentEm <= 0 && ParagraphSpacingEm <= 0) return -1;
        for (var line = document.GetLineByOffset(Math.Min(startOffset, document.TextLength));
            ; line = line.NextLine!)
        {
            var text = document.GetText(line.Offset, line.Length);
            // The indent offset comes first. Spacing is returned only once startOffset has passed
            // the line start. For a line spanning 10–50 that wants both, startOffset 5 yields 10
            // and startOffset 11 yields 50.
            if (WantsIndent(line, text) && startOffset <= line.Offset) return line.Offset;
            if (WantsSpacing(line, text) && startOffset <= line.EndOffset &&
                (!WantsIndent(line, text) || startOffset > line.Offset)) return line.EndOffset;
            // The last line was checked, so nothing remains.
            if (line.NextLine is null) return -1;
        }
    }

    public override VisualLineElement? ConstructElement(int offset)
    {
        var document = CurrentContext.Document;
        // The offset is clamped so that one at the very end still maps to the last line.
        var line = document.GetLineByOffset(Math.Min(offset, document.TextLength));
        var text = document.GetText(line.Offset, line.Length);
        var fontSize = Math.Max(1, CurrentContext.GlobalTextRunProperties.FontRenderingEmSize);
        var (lineHeight, baseline) = LineBox(fontSize);
        // The indent width is fontSize × FirstLineIndentEm, so 16 × 1.5 gives 24.
        if (offset == line.Offset && WantsIndent(line, text))
            return new ParagraphGapElement(fontSize * FirstLineIndentEm, lineHeight, baseline);
        // This zero-width gap at the line end raises the visual line's height to add space below
        // the paragraph.
        if (offset == line.EndOffset && WantsSpacing(line, text))
            return new ParagraphGapElement(0, lineHeight + EditorTypography.ParagraphGap(fontSize, ParagraphSpacingEm), baseline);
        return null;
    }

    private (double Height, double Baseline) LineBox(double fontSize)
    {
        var properties = CurrentContext.GlobalTextRunProperties;
        var formatted = FormattedTextElement.PrepareText(
            Avalonia.Media.TextFormatting.TextFormatter.Current, "Hg", properties);
        var height = CurrentContext.TextView.DefaultLineHeight;
        // If the view's default height is below 1, the line box uses the larger of the sample
        // text's height and fontSize × the line-height factor, with the factor at least 1.
        if (height < 1) height = Math.Max(formatted!.Height,
            fontSize * Math.Max(1, CurrentContext.TextView.Options.LineHeightFactor));
        return (height, formatted!.Baseline);
    }

    private bool WantsIndent(DocumentLine line, string text) =>
        FirstLineIndentEm > 0 && IsProse(text) && !InFence(line);
    private bool WantsSpacing(DocumentLine line, string text) =>
        ParagraphSpacingEm > 0 && IsProse(text) && !InFence(line);
    private bool InFence(DocumentLine line) =>
        CurrentContext.Document is { } document && CodeFences.Contains(fences.Read(document), line.Offset);

    private static bool IsProse(string text) =>
        !string.IsNullOrWhiteSpace(text) && !ManuscriptFormat.IsSceneBreak(text);
}

internal sealed class ParagraphGapElement(double width, double height, double baseline) : VisualLineElement(1, 0)
{
    public override bool HandlesLineBorders => true;

    /// <summary>
    /// Returning -1 keeps the caret from stopping inside the gap.
    /// </summary>
    public override int GetNextCaretPosition(int visualColumn, AvaloniaEdit.Document.LogicalDirection direction, CaretPositioningMode mode) => -1;

    public override TextRun CreateTextRun(int startVisualColumn, ITextRunConstructionContext context)
    {
        return new ParagraphGap(width, height, baseline, TextRunProperties);
    }
}

internal sealed class ParagraphGap(double width, double height, double baseline, TextRunProperties properties)
    : DrawableTextRun
{
    /// <summary>
    /// The width is clamped to be non-negative and the height to at least 1.
    /// </summary>
    public override Avalonia.Size Size { get; } = new(Math.Max(0, width), Math.Max(1, height));
    public override double Baseline { get; } = baseline;
    public override TextRunProperties Properties { get; } = properties;
    /// <summary>
    /// Nothing is drawn; the run only reserves space.
    /// </summary>
    public override void Draw(DrawingContext drawingContext, Avalonia.Point origin) { }
}
