using System.Net;
using System.Text;
using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// <summary>
/// Whole-book HTML for the print/PDF path: shared front matter followed by the ordered chapter stream.
/// Chapter openers and bodies come from the style itself (see <see cref="StyledHtmlPack"/>).
/// </summary>
public static class StyledPrintHtml
{
    // `data-format="print"` marks the body so the stylesheet can target the print view.
    public static string Build(BookStyle style, string bookTitle, string subtitle,
        string authorName, IReadOnlyList<StyledChapter> chapters,
        PackWatermark? watermark = null, IReadOnlyList<BookStyleFontFile>? fonts = null,
        AuthorAbout? about = null, BookIdentifiers? identifiers = null)
    {
        var title = string.IsNullOrWhiteSpace(bookTitle) ? "Untitled" : bookTitle.Trim();
        var author = string.IsNullOrWhiteSpace(authorName) ? "Author" : authorName.Trim();
        about ??= AuthorAbout.FromName(author);

        var css = new StringBuilder();
        css.Append(BookStylePrintLayout.Css(style));
        var authorCss = BookStylePrintLayout.AuthorCss(style, "print");
        if (BookStyleModes.IsAdvanced(style.StyleMode))
        {
            if (authorCss.Length == 0) authorCss = BookStyleCssTemplate.Print(style);
            css.Append(authorCss);
        }
        else
        {
            css.Append(StyledHtmlPack.Stylesheet(style, watermark, false, null, false, "print"));
        }

        css.Append(BookStyleSheet.FontFaces(fonts, fonts is { Count: > 0 }));

        if (watermark is not null)
            css.Append(".arc-banner{margin:0;padding:.7rem 1rem;background:#161311;color:#f4efe6;font-size:12px;letter-spacing:.04em;text-align:center;}");

        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\"/>");
        sb.Append("<title>").Append(Encode(title)).Append("</title>");
        // The running title in the print @page margin boxes comes from the book itself.
        sb.Append("<style>body{string-set:book-title ")
          .Append(CssQuote(title))
          .Append(",book-author ")
          .Append(CssQuote(author))
          .Append(";}")
          .Append(css)
          .Append("</style></head><body data-format=\"print\" data-preset=\"")
          .Append(Encode(style.Preset))
          .Append("\" data-page-size=\"")
          .Append(Encode(style.PageSize))
          .Append("\" data-paper=\"")
          .Append(Encode(style.PaperStock))
          .Append("\">");

        if (watermark is not null)
            sb.Append("<p class=\"arc-banner\">Review copy · ").Append(Encode(watermark.Line))
              .Append(" · Screenshot still works; revoke the link if it leaks.</p>");

        sb.Append("<section class=\"title-page\">");
        sb.Append("<h1>").Append(Encode(title)).Append("</h1>");
        if (!string.IsNullOrWhiteSpace(subtitle))
            sb.Append("<p class=\"subtitle\">").Append(Encode(subtitle.Trim())).Append("</p>");
        sb.Append("<p class=\"byline\">").Append(Encode(author)).Append("</p>");
        sb.Append(StyledHtmlPack.IdentifierLinesHtml(identifiers));
        sb.Append("</section>");

        if (chapters.Count > 0)
        {
            sb.Append("<nav class=\"toc print-toc\" aria-label=\"Chapters\"><h1>Contents</h1><ol>");
            foreach (var ch in chapters)
                sb.Append("<li><a href=\"#ch-").Append(ch.SortOrder).Append("\">")
                  .Append(Encode(ChapterHeading.PackLabel(ch.Kind, ch.Number, ch.Title)))
                  .Append("</a></li>");
            sb.Append("</ol></nav>");
        }

        var firstPrinted = true;
        foreach (var ch in chapters)
        {
            // One shared opener/body source for chapters, so the print PDF matches the inline pack.
            var probe = StyledHtmlPack.ChapterParts(style, ch, firstPrinted);
            firstPrinted = false;
            sb.Append("<article class=\"chapter\" id=\"ch-").Append(ch.SortOrder).Append("\">");
            sb.Append(probe.OpenerHtml);
            sb.Append("<div class=\"chapter-body\">").Append(probe.BodyHtml).Append("</div>");
            sb.Append("</article>");
        }

        sb.Append(StyledHtmlPack.AboutSectionHtml(about, null));
        sb.Append("</body></html>");
        return sb.ToString();
    }

    private static string Encode(string value) => WebUtility.HtmlEncode(value);

    /// <summary>
    /// A quoted string, safe to embed inside a <c>&lt;style&gt;</c> block. HTML-encoding
    /// would mangle apostrophes into entities inside CSS strings.
    /// </summary>
    private static string CssQuote(string value) => BookStyleCss.Quote(value);
}
