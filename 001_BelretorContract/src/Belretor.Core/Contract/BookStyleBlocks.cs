using System;
using System.Collections.Generic;
using System.Linq;

namespace Belretor.Domain;

/// <summary>
/// CSS classes for the blocks a book renderer gives panel treatment, instead
/// of leaving them as bare paragraphs:
///  - <see cref="Message"/>    — quoted message panel
///  - <see cref="SystemBlock"/> — a quoted status cue rendered as its own panel
///  - <see cref="System"/>     — plain status lines
///  - <see cref="Subtitle"/>   — opening acknowledgement / chapter epigraph
/// </summary>
public static partial class BookStyleBlocks
{
    public const string Message = "message-block";
    public const string System = "system-line";
    public const string SystemBlock = "system-block";
    public const string Subtitle = "chapter-subtitle chapter-dateline";

    /// <summary>True for any block that already carries one of these classes.</summary>
    public static bool IsPanel(string? cssClass)
    {
        return !string.IsNullOrWhiteSpace(cssClass) && (
            cssClass.Contains(Message, StringComparison.OrdinalIgnoreCase)
            || cssClass.Contains(SystemBlock, StringComparison.OrdinalIgnoreCase)
            || cssClass.Contains(System, StringComparison.OrdinalIgnoreCase)
            || cssClass.Contains("chapter-subtitle", StringComparison.OrdinalIgnoreCase)
            || cssClass.Contains("chapter-dateline", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>True for the subtitle/epigraph class specifically.</summary>
    public static bool IsSubtitle(string? cssClass)
    {
        return !string.IsNullOrWhiteSpace(cssClass) &&
               cssClass.Contains("chapter-subtitle", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Turns the entry-point shapes in <paramref name="blocks"/> into their
    /// panel treatments (<see cref="Message"/>, <see cref="SystemBlock"/>,
    /// <see cref="System"/>, <see cref="Subtitle"/>). Returns the blocks
    /// unchanged unless <paramref name="special"/> is true.
    /// </summary>
    public static IReadOnlyList<PackBlock> Classify(IReadOnlyList<PackBlock> blocks, bool special)
    {
        if (!special || blocks.Count == 0)
        {
            return blocks;
        }

        var result = new List<PackBlock>(blocks.Count);
        bool first = true;
        foreach (PackBlock block in blocks)
        {
            // Opening *Emph-only* line → book acknowledgement (subtitle
            // panel). UnwrapEmph strips the markers so the panel never
            // shows literal "*".
            if (first && block.Kind == PackBlockKind.Paragraph && IsEmphOnly(block.Text))
            {
                result.Add(block with
                {
                    CssClass = BookStyleBlocks.Subtitle,
                    Text = UnwrapEmph(block.Text),
                });
                first = false;
                continue;
            }

            // Block quote → status panel when it reads as a status line,
            // otherwise a message panel.
            if (block.Kind == PackBlockKind.Quote)
            {
                bool status = IsUpperStatus(block.Text);
                result.Add(block with
                {
                    CssClass = status
                        ? BookStyleBlocks.SystemBlock
                        : BookStyleBlocks.Message,
                });
                first = false;
                continue;
            }

            // Plain paragraph that reads as a status line → status line.
            if (block.Kind == PackBlockKind.Paragraph && IsUpperStatus(block.Text))
            {
                result.Add(block with { CssClass = BookStyleBlocks.System });
                first = false;
                continue;
            }

            // First real content so far wasn't an emph-only subtitle: stop
            // treating later single-emphasis paragraphs as acknowledgements.
            if (block.Kind == PackBlockKind.Paragraph
                || block.Kind == PackBlockKind.Heading
                || block.Kind == PackBlockKind.List)
            {
                first = false;
            }

            result.Add(block);
        }

        return result;
    }

    /// <summary>
    /// Strips one pair of wrapping emphasis markers (*…* or _…_) and trims.
    /// </summary>
    public static string UnwrapEmph(string? text)
    {
        string t = text?.Trim() ?? "";
        if (t.Length >= 2 && t.StartsWith('*') && t.EndsWith('*') && t.Count(c => c == '*') == 2)
        {
            return t[1..^1].Trim();
        }

        if (t.Length >= 2 && t.StartsWith('_') && t.EndsWith('_') && t.Count(c => c == '_') == 2)
        {
            return t[1..^1].Trim();
        }

        return t;
    }

    /// <summary>
    /// True when the whole paragraph is one emphasis span in asterisks or
    /// underscores (the subtitle marker).
    /// </summary>
    public static bool IsEmphOnly(string? text)
    {
        string t = text?.Trim() ?? "";
        if (t.Length < 3)
        {
            return false;
        }

        if (t.StartsWith('*') && t.EndsWith('*') && t.Count(c => c == '*') == 2)
        {
            return true;
        }

        return t.StartsWith('_') && t.EndsWith('_') && t.Count(c => c == '_') == 2;
    }
}
