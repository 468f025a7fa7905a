/*
 * Colours and underlines reference mentions that Mentions.Find reports for each line. The colour
 * is chosen from a fixed pair per entry type, using the dark-theme entry when the editor shows a
 * dark theme. AtOffset runs the same search to return the mention covering a document offset.
 */
using AvaloniaEdit;
using AvaloniaEdit.Rendering;
using Avalonia.Media;
using Avalonia.Styling;
using Belretor.Core.Library;

namespace Belretor.Desktop.Editing;
/// <summary>Renders resolved references from the local Bible with its colour convention.</summary>
public sealed class ReferenceHighlighter(TextEditor editor) : DocumentColorizingTransformer
{
    private readonly TextEditor editor = editor;
    /// <summary>
    /// The default is an empty mention collection with fixed editor options until a caller assigns
    /// one.
    /// </summary>
    public ReferenceMentions Mentions { get; set; } = new([], new EditorOptions(
        false, true, true, true, true, false, "en-GB", false, "off", 60, "novel", 1.4, 0d, 0d, 18d, "Georgia", 656d));
    protected override void ColorizeLine(AvaloniaEdit.Document.DocumentLine line)
    {
        var text = CurrentContext.Document.GetText(line.Offset, line.Length);
        var dark = editor.ActualThemeVariant == ThemeVariant.Dark;
        foreach (var mention in Mentions.Find(text))
        {
            // Characters and places each have their own pair; every other entry type shares a
            // third.
            string colour = mention.Entry.EntryType switch
            {
                "character" => dark ? "#A9CAB8" : "#365F4A",
                "place" => dark ? "#ADC7E2" : "#375F82",
                _ => dark ? "#D0BBDD" : "#765186"
            };
            // Mention starts are relative to the line, so they are shifted by line.Offset into
            // document offsets.
            ChangeLinePart(line.Offset + mention.Start, line.Offset + mention.Start + mention.Length,
                e =>
                {
                    e.TextRunProperties.SetForegroundBrush(new SolidColorBrush(Color.Parse(colour)));
                    e.TextRunProperties.SetTextDecorations(TextDecorations.Underline);
                });
        }
    }
    public ReferenceMention? AtOffset(int offset)
    {
        // An offset equal to TextLength is allowed. Mention ends are exclusive, so an offset just
        // past a mention returns null.
        if (editor.Document is null || offset < 0 || offset > editor.Document.TextLength) return null;
        var line = editor.Document.GetLineByOffset(offset);
        return Mentions.Find(editor.Document.GetText(line.Offset, line.Length))
            .FirstOrDefault(mention => offset >= line.Offset + mention.Start && offset < line.Offset + mention.Start + mention.Length);
    }
}
