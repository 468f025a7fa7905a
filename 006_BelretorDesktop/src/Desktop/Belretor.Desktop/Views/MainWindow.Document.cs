/*
 * Tracks whether the user is placing the caret with the mouse, keeps the caret line within the
 * outer manuscript scroll viewer while rolling scroll is active, and captures the current
 * selection as a passage context for the library. placingCaret is cleared here on a left-button
 * release or a lost pointer capture, and RevealCaretInView does nothing while it is set. While
 * rollActive is true, the editor's own bring-into-view requests are swallowed, so
 * RevealCaretInView does the scrolling instead.
 */
using Avalonia;
using AvaloniaEdit;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using Avalonia.Controls;
using Avalonia.Input;
using Belretor.Desktop.Editing;

namespace Belretor.Desktop;

public partial class MainWindow
{
    private void ManuscriptPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton == MouseButton.Left)
            placingCaret = false;
    }

    private void ManuscriptPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e) =>
        placingCaret = false;

    private void SuppressEditorBringIntoView(object? sender, RequestBringIntoViewEventArgs e)
    {
        if (rollActive) e.Handled = true;
    }

    /// <summary>
    /// Does nothing while the caret is being placed, rolling is off, a reveal is pending, the
    /// document is empty, there is no text view, or the mounted chapter is not the session's
    /// current chapter.
    /// </summary>
    private void RevealCaretInView()
    {
        if (placingCaret || !rollActive ||
            pendingReveal is not null || (Editor.Document?.TextLength ?? 0) == 0 ||
            Editor.TextArea?.TextView is not { } view || mountedChapter != desk.Session?.Current?.Id) return;
        view.EnsureVisualLines();
        var caret = Editor.TextArea.Caret.Position;
        // Guards against a caret position outside the document's line range, such as one left over
        // from text that was replaced.
        if (caret.Line < 1 || caret.Line > Editor.Document.LineCount) return;
        var offset = view.ScrollOffset;
        var top = view.GetVisualPosition(caret, VisualYPosition.LineTop);
        var bottom = view.GetVisualPosition(caret, VisualYPosition.LineBottom);
        // Visual positions are in document coordinates, so the text view's own scroll offset is
        // subtracted before the point is translated into ManuscriptStack coordinates, where it can
        // be compared with ManuscriptScroll's offset.
        var topY = view.TranslatePoint(new Point(0, top.Y - offset.Y), ManuscriptStack)?.Y;
        var bottomY = view.TranslatePoint(new Point(0, bottom.Y - offset.Y), ManuscriptStack)?.Y;
        if (topY is null || bottomY is null) return;
        var lineTop = topY.Value;
        // Forces a height of at least one pixel, so a zero-height line still gives a bottom below
        // its top.
        var lineBottom = Math.Max(bottomY.Value, lineTop + 1);
        const double margin = 24;
        var viewTop = ManuscriptScroll.Offset.Y;
        var viewBottom = viewTop + ManuscriptScroll.Viewport.Height;
        // Example with a 600-pixel viewport at offset 1000 and a 24-pixel margin: a line at
        // 1010–1030 starts above 1024, so the target is 986; a line at 1590–1610 ends below 1576,
        // so the target is 1610 − 600 + 24 = 1034.
        if (lineTop >= viewTop + margin && lineBottom <= viewBottom - margin) return;
        var next = lineTop < viewTop + margin
            ? lineTop - margin
            : lineBottom - ManuscriptScroll.Viewport.Height + margin;
        SetScroll(ClampScroll(new Vector(0, next)));
    }

    /// <summary>
    /// True only for a single non-rectangular segment that contains more than whitespace.
    /// </summary>
    private bool HasPassageSelection =>
        Editor.SelectionLength > 0 &&
        Editor.TextArea.Selection is not RectangleSelection &&
        Editor.TextArea.Selection.Segments.Count() == 1 &&
        !string.IsNullOrWhiteSpace(Editor.SelectedText);

    /// <summary>
    /// Returns null unless the desk grid is visible, there is a passage selection, and a library,
    /// book and current chapter are loaded; it carries the whole editor text with the selection's
    /// start and length as offsets into that text.
    /// </summary>
    private Belretor.Core.Library.LocalPassageContext? CapturePassage() =>
        DeskGrid.IsVisible && HasPassageSelection &&
        desk.Library is { } library &&
        desk.Book is { } book &&
        desk.Session?.Current is { } chapter
            ? new(library.Info.Id,
                book.SeriesId, book.Id, chapter.Id, desk.Session.Title, Editor.Text,
                Editor.SelectionStart, Editor.SelectionLength)
            : null;
}
