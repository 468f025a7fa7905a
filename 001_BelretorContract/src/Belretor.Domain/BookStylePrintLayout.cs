/*
 * Builds the print stylesheet from a BookStyle: page dimensions, paper background, mirrored
 * margins and running header/footer margin boxes, emitted as CSS custom properties plus a cascade
 * of @page rules. It also picks which sanitised author CSS applies for a format. Css computes each
 * value once and splices it into a single template, so the same margin strings feed every page
 * variant.
 */
using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// <summary>
/// Print layout: the <c>@page</c> cascade for page size, paper, mirrored
/// inside/outside margins and running header/footer boxes drawn from named
/// strings, plus the author's own CSS in Advanced mode.
/// </summary>
public static class BookStylePrintLayout
{
    public static string Css(BookStyle style)
    {
        var (width, height) = BookStylePageSizes.Inches(style.PageSize);
        var paper = BookStylePaper.Css(style.PaperStock);
        // The running element's own font wins; the heading font is the fallback for header and
        // footer text.
        var font = BookStyleFonts.Css(BookStyleElements.Resolve(style, "running").Font ?? style.HeadingFont);
        // In formats values as inches, e.g. 5.5m gives "5.5in" and 0.625m gives "0.625in".
        var pageWidth = In(width);
        var pageHeight = In(height);
        var marginTop = In(style.MarginTopIn);
        var marginBottom = In(style.MarginBottomIn);
        var marginInside = In(style.MarginInsideIn);
        var marginOutside = In(style.MarginOutsideIn);
        var headerBox = MarginBox(style.RunningHeader, font);
        var footerBox = MarginBox(style.RunningFooter, font);
        // Blanks a margin box on pages that must not show a header or footer.
        const string clearBox = "  content: none;";
        // The margin shorthand runs top/right/bottom/left, so base and named pages put the outside
        // margin on the right and the inside on the left, and the :left variants swap them.
        // first-chapter resets the page counter to 1 and drops the header but keeps the footer.
        // :first, :blank and frontmatter clear both boxes, while backmatter keeps both. The final
        // rule hides in-flow running-head elements, because the margin boxes draw them.
        return
            $":root {{\n  --print-page-width: {pageWidth};\n  --print-page-height: {pageHeight};\n  --print-margin-top: {marginTop};\n  --print-margin-bottom: {marginBottom};\n  --print-margin-outside: {marginOutside};\n  --print-margin-inside: {marginInside};\n}}\n\n@page {{\n  size: {pageWidth} {pageHeight};\n  background: {paper};\n  margin: {marginTop} {marginOutside} {marginBottom} {marginInside};\n  @top-center {{ {headerBox} }}\n  @bottom-center {{ {footerBox} }}\n}}\n\n@page :left {{\n  background: {paper};\n  margin-top: {marginTop};\n  margin-bottom: {marginBottom};\n  margin-left: {marginOutside};\n  margin-right: {marginInside};\n}}\n\n@page :right {{\n  background: {paper};\n  margin-top: {marginTop};\n  margin-bottom: {marginBottom};\n  margin-left: {marginInside};\n  margin-right: {marginOutside};\n}}\n\n@page first-chapter {{\n  size: {pageWidth} {pageHeight};\n  background: {paper};\n  counter-reset: page 1;\n  margin: {marginTop} {marginOutside} {marginBottom} {marginInside};\n  @top-center {{ {clearBox} }}\n  @bottom-center {{ {footerBox} }}\n}}\n\n@page first-chapter:left {{\n  background: {paper};\n  margin-left: {marginOutside};\n  margin-right: {marginInside};\n}}\n\n@page first-chapter:right {{\n  background: {paper};\n  margin-left: {marginInside};\n  margin-right: {marginOutside};\n}}\n\n@page :first {{\n  @top-center {{ {clearBox} }}\n  @bottom-center {{ {clearBox} }}\n}}\n\n@page :blank {{\n  background: {paper};\n  @top-center {{ {clearBox} }}\n  @bottom-center {{ {clearBox} }}\n}}\n\n@page frontmatter {{\n  size: {pageWidth} {pageHeight};\n  background: {paper};\n  margin: {marginTop} {marginOutside} {marginBottom} {marginInside};\n  @top-center {{ {clearBox} }}\n  @bottom-center {{ {clearBox} }}\n}}\n\n@page frontmatter:left {{\n  margin-left: {marginOutside};\n  margin-right: {marginInside};\n}}\n\n@page frontmatter:right {{\n  margin-left: {marginInside};\n  margin-right: {marginOutside};\n}}\n\n@page backmatter {{\n  size: {pageWidth} {pageHeight};\n  background: {paper};\n  margin: {marginTop} {marginOutside} {marginBottom} {marginInside};\n  @top-center {{ {headerBox} }}\n  @bottom-center {{ {footerBox} }}\n}}\n\n@page backmatter:left {{\n  margin-left: {marginOutside};\n  margin-right: {marginInside};\n}}\n\n@page backmatter:right {{\n  margin-left: {marginInside};\n  margin-right: {marginOutside};\n}}\n\n.running-header, .running-footer {{ display: none; }}";
    }

    public static string AuthorCss(BookStyle style, string? format)
    {
        // Standard mode returns ExtraCss whatever the format and never reads EbookCss.
        if (!BookStyleModes.IsAdvanced(style.StyleMode))
        {
            return BookStyleExtraCss.Sanitise(style.ExtraCss);
        }

        if (PackFormats.IsEbook(format))
        {
            var ebook = BookStyleExtraCss.Sanitise(style.EbookCss);
            // Ebook formats prefer EbookCss. When it is empty after sanitising, the shared
            // ExtraCss is used instead.
            return ebook.Length > 0 ? ebook : BookStyleExtraCss.Sanitise(style.ExtraCss);
        }

        return BookStyleExtraCss.Sanitise(style.ExtraCss);
    }

    /// <summary>
    /// Unknown kinds fall to the default, the book title. Every text kind except "page" is set
    /// uppercase in 9pt of the running font.
    /// </summary>
    static string MarginBox(string kind, string font) => kind switch
    {
        "page" => $"content: counter(page);\nfont-family: {font};\nfont-size: 9pt;",
        "none" => "content: none;",
        "author" => $"content: string(book-author, first);\nfont-family: {font};\nfont-size: 9pt;\ntext-transform: uppercase;",
        "title_author" => $"content: string(book-title, first) \" · \" string(book-author, first);\nfont-family: {font};\nfont-size: 9pt;\ntext-transform: uppercase;",
        _ => $"content: string(book-title, first);\nfont-family: {font};\nfont-size: 9pt;\ntext-transform: uppercase;",
    };

    /// <summary>
    /// Keeps at most three decimals in invariant culture, so a comma decimal separator never
    /// reaches the CSS; 1.000m gives "1in".
    /// </summary>
    static string In(decimal value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "in";
}
