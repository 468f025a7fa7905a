/*
 * Draws a red zigzag underline beneath each spelling issue in the visible text. It runs on the
 * editor's selection layer, rereads the session's issues on every redraw, and picks a lighter red
 * for the dark theme.
 */
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using Avalonia;
using Avalonia.Media;
using Belretor.Desktop.Spelling;

namespace Belretor.Desktop.Editing;

public sealed class SpellingRenderer(TextEditor editor, SpellingSession session) : IBackgroundRenderer
{
    public SpellingSession Session { get; } = session;
    public KnownLayer Layer => KnownLayer.Selection;

    public void Draw(TextView textView, DrawingContext context)
    {
        if (!Session.Active || !textView.VisualLinesValid || textView.VisualLines.Count == 0) return;
        var first = textView.VisualLines[0].FirstDocumentLine.Offset;
        var lines = textView.VisualLines;
        var last = lines[^1].LastDocumentLine.EndOffset;
        var pen = new Pen(new SolidColorBrush(Color.Parse(editor.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark ? "#FF8787" : "#BE2637")), 1.3);
        // Stopping at the first issue past the last visible offset relies on Issues being ordered
        // by start.
        foreach (var issue in Session.Issues)
        {
            if (issue.Start > last) break;
            if (issue.Start + issue.Length < first || issue.Start + issue.Length > editor.Document.TextLength) continue;
            foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, new SimpleSegment(issue.Start, issue.Length)))
            {
                var geometry = new StreamGeometry();
                using (var path = geometry.Open())
                {
                    var y = rect.Bottom - 1;
                    path.BeginFigure(new Point(rect.Left, y), false);
                    // Every 2 px the point alternates between y and 2 px above it. From Left 10, x
                    // 12 gives (12 - 10) / 2 = 1, which is odd, so the point goes to y - 2; x 14
                    // gives 2, which is even, so it goes back to y.
                    for (var x = rect.Left + 2; x < rect.Right; x += 2)
                        path.LineTo(new Point(x, y + ((((int)((x - rect.Left) / 2)) % 2 == 0) ? 0 : -2)), true);
                    path.LineTo(new Point(rect.Right, y), true);
                    path.EndFigure(false);
                }
                context.DrawGeometry(null, pen, geometry);
            }
        }
    }
}
