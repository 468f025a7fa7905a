/*
 * Paints its own caret, half a unit wide, in the text foreground brush, and Draw hides the
 * editor's caret brush on every pass. Painting happens only while the editor's caret layer, read
 * by reflection, is both visible and in its blink-on phase, so both carets blink together.
 */
using Avalonia; using Avalonia.Controls; using Avalonia.Media; using AvaloniaEdit; using AvaloniaEdit.Rendering; using AvaloniaEdit.Utils; namespace Belretor.Desktop.Editing;
public sealed class ManuscriptCaret:IBackgroundRenderer{const double Width=.5; private readonly AvaloniaEdit.Editing.TextArea area; private ManuscriptCaret(AvaloniaEdit.Editing.TextArea area)=>this.area=area; public static void Attach(TextEditor editor)=>editor.TextArea.TextView.BackgroundRenderers.Add(new ManuscriptCaret(editor.TextArea));
public KnownLayer Layer=>KnownLayer.Caret;
/// <summary>
/// Height runs from the text top to the text bottom at the position, with a minimum of 1, so a
/// zero-height measurement still draws.
/// </summary>
public static Rect Rectangle(TextView view,TextViewPosition position){var before=view.GetVisualPosition(position,VisualYPosition.TextTop);var after=view.GetVisualPosition(position,VisualYPosition.TextBottom);return new Rect(before.X,before.Y,Width,Math.Max(1,after.Y-before.Y));}
/// <summary>
/// Visual positions are document coordinates, so the scroll offset is subtracted to map them into
/// the view before pixel snapping.
/// </summary>
public void Draw(TextView textView,DrawingContext context){area.Caret.CaretBrush=Brushes.Transparent; if(!LibraryCaretIsLit(textView)||!area.IsKeyboardFocusWithin||textView.Document is null||!textView.VisualLinesValid)return; var position=area.Caret.Position; if(position.Line<1||position.Line>textView.Document.LineCount||textView.GetVisualLine(position.Line) is null)return; var raw=Rectangle(textView,position); var local=new Rect(raw.X-textView.ScrollOffset.X,raw.Y-textView.ScrollOffset.Y,raw.Width,raw.Height); if(textView.GetValue(TextBlock.ForegroundProperty) is not {} brush)return; context.FillRectangle(brush,PixelSnapHelpers.Round(local,PixelSnapHelpers.GetPixelSize(textView)));}
private static bool LibraryCaretIsLit(TextView textView)
{
    foreach (var layer in textView.Layers)
    {
        var type = layer.GetType();
        if (type.Name != "CaretLayer") continue;
        var visible = type.GetField("_isVisible", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(layer);
        var blink = type.GetField("_blink", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(layer);
        // A missing field or a value that is not a bool counts as unlit, so no caret is drawn.
        return visible is bool v && blink is bool b && v && b;
    }

    return false;
}}
