/*
 * Gives fenced code passages a terminal look in the editor without changing the document text.
 * ColorizeLine switches typeface and foreground on body lines, and Draw fills a full-width block
 * behind every visual line that shows body text. Both take their spans from one shared
 * CodeFenceMap, which recomputes only when the document version changes. Fence marker lines get
 * neither the colour nor the block, and Enabled is stored on Markers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace Belretor.Desktop.Editing;

/// <summary>Draws fenced passages as generated terminal reading, without changing a byte of the body.</summary>
public sealed class CodeFencePresentation : DocumentColorizingTransformer, IBackgroundRenderer
{
    public CodeFenceMarkers Markers { get; } = new();

    public bool Enabled
    {
        get => Markers.Enabled;
        set => Markers.Enabled = value;
    }

    public KnownLayer Layer => KnownLayer.Background;

    /// <summary>
    /// Shared by ColorizeLine and Draw, so both passes over one version parse the text once.
    /// </summary>
    private readonly CodeFenceMap fences = new();

    public static IBrush Ink(bool dark) => dark ? DarkInk : LightInk;
    public static IBrush Block(bool dark) => dark ? DarkBlock : LightBlock;

    private static readonly Typeface Terminal = new(EditorTypography.SourceFace, FontStyle.Normal, FontWeight.Normal);
    private static readonly IBrush LightInk = new ImmutableSolidColorBrush(Color.Parse("#F4EFE6"));
    private static readonly IBrush LightBlock = new ImmutableSolidColorBrush(Color.Parse("#2A2622"));
    private static readonly IBrush DarkInk = new ImmutableSolidColorBrush(Color.Parse("#E7E2D8"));
    private static readonly IBrush DarkBlock = new ImmutableSolidColorBrush(Color.Parse("#12161A"));

    protected override void ColorizeLine(DocumentLine line)
    {
        // Empty lines are skipped here but can still get the background block from Draw.
        if (!Enabled || line.Length == 0 || CurrentContext.Document is not { } document)
            return;

        var spans = fences.Read(document);
        if (!CodeFences.Contains(spans, line.Offset))
            return;
        var marker = document.GetText(line.Offset, line.Length).AsSpan();
        // The opening line, and a closing fence line of a closed span, keep their normal styling.
        if (CodeFences.IsMarkerLine(spans, line.Offset, line.EndOffset, marker))
            return;

        var ink = Ink(CurrentContext.TextView.ActualThemeVariant == ThemeVariant.Dark);
        ChangeLinePart(line.Offset, line.EndOffset, element =>
        {
            element.TextRunProperties.SetTypeface(Terminal);
            element.TextRunProperties.SetForegroundBrush(ink);
        });
    }

    public void Draw(TextView textView, DrawingContext context)
    {
        if (!Enabled || textView.Document is null || !textView.VisualLinesValid || textView.VisualLines.Count == 0)
            return;
        var spans = fences.Read(textView.Document);
        if (spans.Count == 0)
            return;

        var block = Block(textView.ActualThemeVariant == ThemeVariant.Dark);
        var width = Math.Max(0, textView.Bounds.Width);
        foreach (var line in textView.VisualLines)
        {
            if (!ShowsBody(textView.Document, spans, line))
                continue;
            // VisualTop is in document coordinates, so subtracting the scroll offset gives the
            // position in the view.
            var y = line.VisualTop - textView.ScrollOffset.Y;
            // A height below one is raised to one pixel.
            context.FillRectangle(block, new Rect(0, y, width, Math.Max(1, line.Height)));
        }
    }

    private static bool ShowsBody(TextDocument document, IReadOnlyList<CodeFences.Span> map, VisualLine line)
    {
        // A visual line can span several document lines, and NextLine runs past it, so the loop
        // stops at LastDocumentLine.
        for (var current = line.FirstDocumentLine; current is not null; current = current.NextLine)
        {
            var text = document.GetText(current.Offset, current.Length).AsSpan();
            if (!CodeFences.IsMarkerLine(map, current.Offset, current.EndOffset, text)
                && CodeFences.Contains(map, current.Offset))
            {
                return true;
            }
            if (current == line.LastDocumentLine)
                break;
        }
        return false;
    }
}
