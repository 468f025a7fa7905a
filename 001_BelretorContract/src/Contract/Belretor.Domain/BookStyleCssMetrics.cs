/*
 * Reads text size, leading, page size and margins from a book's advanced-mode CSS and returns a
 * copy of the style with those values set. Apply picks which CSS to read, gets each custom
 * property through Read and its unit helpers, and clamps each value to the BookStyleRules bounds.
 * For print output it also resolves a page size from the properties or from an @page size rule.
 * Any value that is not found keeps the style's existing one.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// <summary>
/// Reads the text size, leading, print page size and print margins a book's own CSS sets through
/// custom properties back onto its style, kept within fixed bounds. Only in the advanced style mode.
/// </summary>
public static class BookStyleCssMetrics
{
    public static BookStyle Apply(BookStyle style, string? format = null)
    {
        if (!BookStyleModes.IsAdvanced(style.StyleMode)) return style;

        // For ebooks, EbookCss is used when it is not blank; otherwise ExtraCss is used, and print
        // always uses ExtraCss.
        var css = PackFormats.IsEbook(format)
            ? (string.IsNullOrWhiteSpace(style.EbookCss) ? style.ExtraCss : style.EbookCss)
            : style.ExtraCss;
        if (string.IsNullOrWhiteSpace(css)) return style;

        var bodySize = ReadPt(css, "--body-size") ?? style.BodySizePt;
        var leading = ReadNumber(css, "--body-leading") ?? style.LineHeight;
        // Ebook output updates only the size and leading; page size and margins belong to print
        // and are left untouched.
        if (PackFormats.IsEbook(format))
            return style with { BodySizePt = Clamp(bodySize, BookStyleRules.MinBodySizePt, BookStyleRules.MaxBodySizePt), LineHeight = Clamp(leading, BookStyleRules.MinLineHeight, BookStyleRules.MaxLineHeight) };

        var (pageWidth, pageHeight) = ReadAtPageSize(css);
        // Each custom property overrides its @page dimension separately, so --print-page-width:
        // 6in with @page size 5in 8in gives 6 by 8.
        var width = ReadIn(css, "--print-page-width") ?? pageWidth;
        var height = ReadIn(css, "--print-page-height") ?? pageHeight;

        var result = style with { BodySizePt = Clamp(bodySize, BookStyleRules.MinBodySizePt, BookStyleRules.MaxBodySizePt), LineHeight = Clamp(leading, BookStyleRules.MinLineHeight, BookStyleRules.MaxLineHeight) };
        // A missing dimension or a size with no close match keeps the current PageSize.
        result = result with { PageSize = MatchPageSize(width, height) ?? style.PageSize };
        result = result with { MarginTopIn = Clamp(ReadIn(css, "--print-margin-top") ?? style.MarginTopIn, BookStyleRules.MinMarginIn, BookStyleRules.MaxMarginIn) };
        result = result with { MarginBottomIn = Clamp(ReadIn(css, "--print-margin-bottom") ?? style.MarginBottomIn, BookStyleRules.MinMarginIn, BookStyleRules.MaxMarginIn) };
        result = result with { MarginInsideIn = Clamp(ReadIn(css, "--print-margin-inside") ?? style.MarginInsideIn, BookStyleRules.MinMarginIn, BookStyleRules.MaxMarginIn) };
        result = result with { MarginOutsideIn = Clamp(ReadIn(css, "--print-margin-outside") ?? style.MarginOutsideIn, BookStyleRules.MinMarginIn, BookStyleRules.MaxMarginIn) };
        return result;
    }

    // The first known page size within 0.2 in of both dimensions.
    private static string? MatchPageSize(decimal? widthIn, decimal? heightIn)
    {
        if (widthIn is null || heightIn is null) return null;
        foreach (string key in BookStylePageSizes.All)
        {
            var (w, h) = BookStylePageSizes.Inches(key);
            // For example, 6.1 by 9.0 matches a 6 by 9 key, since both differences are at most
            // 0.2; the order of All decides when several keys match.
            if (Math.Abs(w - widthIn.Value) <= 0.2m && Math.Abs(h - heightIn.Value) <= 0.2m)
                return key;
        }
        return null;
    }

    private static decimal? ReadPt(string css, string name) => Read(css, name, "pt");

    private static decimal? ReadIn(string css, string name) => Read(css, name, "in");

    private static decimal? ReadNumber(string css, string name) => Read(css, name, null);

    private static (decimal? Width, decimal? Height) ReadAtPageSize(string css)
    {
        // Only a two-number size given in inches matches, so keyword sizes or other units give
        // (null, null).
        var match = Regex.Match(css,
            @"@page[^{]*\{[^}]*?size\s*:\s*([0-9]+(?:\.[0-9]+)?)\s*in\s+([0-9]+(?:\.[0-9]+)?)\s*in",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (!match.Success) return (null, null);
        return (Parse(match.Groups[1].Value), Parse(match.Groups[2].Value));
    }

    private static decimal? Read(string css, string name, string? unit)
    {
        // Only unsigned decimals match, and the first occurrence in the CSS wins. A value in
        // another unit, such as 12px where pt is expected, gives null and falls back.
        var pattern = unit is null
            ? name + @"\s*:\s*([0-9]+(?:\.[0-9]+)?)"
            : name + @"\s*:\s*([0-9]+(?:\.[0-9]+)?)\s*" + unit;
        var match = Regex.Match(css, pattern, RegexOptions.IgnoreCase);
        if (!match.Success) return null;
        return Parse(match.Groups[1].Value);
    }

    /// <summary>
    /// The invariant culture makes "1.5" parse the same way under any server locale.
    /// </summary>
    private static decimal? Parse(string value) =>
        decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var result)
            ? result
            : null;

    private static decimal Clamp(decimal value, decimal min, decimal max)
    {
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }
}
