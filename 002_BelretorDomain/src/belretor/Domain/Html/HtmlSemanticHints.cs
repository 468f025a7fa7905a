/*
 * Holds sets of class names that tell an HTML element is a quote, scene break, centred, italic,
 * bold or drop-cap text when it has no tag or style that says so. Default fills each set from the
 * matching word list in HtmlMarkdownHintsDefaults. Merge adds extra classes to each category and
 * returns a new instance without changing either input.
 */
using System;
using System.Collections.Generic;

namespace Belretor.Domain;

// Признаки смысла для приёма без явного тега/стиля.
internal sealed record HtmlMarkdownHints(
    IReadOnlySet<string> QuoteClasses,
    IReadOnlySet<string> SceneBreakClasses,
    IReadOnlySet<string> CenterClasses,
    IReadOnlySet<string> ItalicClasses,
    IReadOnlySet<string> BoldClasses,
    IReadOnlySet<string> DropCapClasses)
{
    /// <summary>
    /// Each set uses OrdinalIgnoreCase, so "Quote" and "QUOTE" both match the entry "quote".
    /// </summary>
    public static HtmlMarkdownHints Default { get; } = new(
        new HashSet<string>(HtmlMarkdownHintsDefaults.Quote, StringComparer.OrdinalIgnoreCase),
        new HashSet<string>(HtmlMarkdownHintsDefaults.SceneBreak, StringComparer.OrdinalIgnoreCase),
        new HashSet<string>(HtmlMarkdownHintsDefaults.Center, StringComparer.OrdinalIgnoreCase),
        new HashSet<string>(HtmlMarkdownHintsDefaults.Italic, StringComparer.OrdinalIgnoreCase),
        new HashSet<string>(HtmlMarkdownHintsDefaults.Bold, StringComparer.OrdinalIgnoreCase),
        new HashSet<string>(HtmlMarkdownHintsDefaults.DropCap, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// A null extra returns this unchanged. Otherwise each category is merged on its own: Bold
    /// {bold, strong} plus {heavy} gives {bold, strong, heavy}.
    /// </summary>
    public HtmlMarkdownHints Merge(HtmlMarkdownHints extra) => extra is null ? this : new(
        Union(QuoteClasses, extra.QuoteClasses),
        Union(SceneBreakClasses, extra.SceneBreakClasses),
        Union(CenterClasses, extra.CenterClasses),
        Union(ItalicClasses, extra.ItalicClasses),
        Union(BoldClasses, extra.BoldClasses),
        Union(DropCapClasses, extra.DropCapClasses));

    private static IReadOnlySet<string> Union(IReadOnlySet<string> left, IReadOnlySet<string> right)
    {
        // With an empty right set the left set is reused as it is, and it keeps its own comparer.
        if (right.Count == 0)
            return left;
        // Copying into a new OrdinalIgnoreCase set keeps right entries that differ from left only
        // by case from being added twice.
        var merged = new HashSet<string>(left, StringComparer.OrdinalIgnoreCase);
        merged.UnionWith(right);
        return merged;
    }
}

/// <summary>
/// Default copies each array into its own set, so later edits to an array never reach Default.
/// </summary>
internal static class HtmlMarkdownHintsDefaults
{
    public static readonly string[] Quote = ["blockquote", "block-quote", "blockquot", "quote", "quotes", "quotation",
        // эпистолярные/эпиграфные обёртки
        "letter", "letters", "letter-body", "letterbody", "extract", "excerpt", "inscription", "epigraph",
        // сообщения, переписка и системные строки
        "message", "message-block", "messageblock", "correspondence", "email", "e-mail", "telegram", "sms",
        "system-line", "systemline", "system-block", "systemblock"];
    public static readonly string[] SceneBreak = ["scene-break", "scenebreak", "section-break", "sectionbreak", "asterism", "separator"];
    public static readonly string[] Center = ["center", "centre", "centered", "centred", "text-center", "text-centre", "align-center", "align-centre",
        "chapter-subtitle"];
    public static readonly string[] Italic = ["italic", "italics", "ital", "oblique", "emphasis", "emph"];
    public static readonly string[] Bold = ["bold", "strong"];
    public static readonly string[] DropCap = ["drop-cap", "dropcap", "drop-cap-letter", "dropcaps", "first-letter", "firstletter"];
}
