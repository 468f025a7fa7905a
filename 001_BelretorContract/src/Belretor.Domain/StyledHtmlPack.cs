/*
 * Turns a book's metadata and chapter Markdown into styled HTML. Build returns one complete
 * document with linked contents and running heads, while BuildPages and BuildPageAt cut the book
 * into separate per-page documents for preview. All three share the title page, the opener/body
 * split from ChapterParts and the about section. The preview paginators share one estimator:
 * LinesPerPage and CharsPerLine turn page size, margins and type size into a line budget, LineCost
 * charges each block, and WriteBlocks starts a new page when the next piece would overflow.
 * BuildPageAt walks the same page sequence as BuildPages, so its indices and counts line up.
 */
using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// <summary>
/// Typesetter pack: CSS + HTML for ebook, print PDF, and panel preview.
/// Single source of look — see <see cref="BookStyleSheet"/>.
/// </summary>
public static class StyledHtmlPack
{
    /// <summary>Legacy preview honesty; exports ship ARC-free.</summary>
    public const string Honesty =
        "Finished pack preview. Not Vellum-quality print. Belretor does not publish to KDP or IngramSpark.";

    public const string DeskBanner = "This is a preview of the typeset pack. Not a store upload.";

    /// <summary>
    /// Case-insensitive substring test that returns false for null or empty input; the first two
    /// markers are the class names Build writes when a watermark is passed, so any watermarked
    /// Build output matches.
    /// </summary>
    public static bool ContainsPackWatermark(string html) =>
        !string.IsNullOrEmpty(html)
        && (html.Contains("arc-banner", StringComparison.OrdinalIgnoreCase)
            || html.Contains("arc-mark", StringComparison.OrdinalIgnoreCase)
            || html.Contains("Belretor Free", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Builds the whole book as one print-format document: title page, a linked contents list, one
    /// article per chapter with running head and foot, then the about section; a watermark adds a
    /// banner, an overlay mark, a title-page kicker and a colophon.
    /// </summary>
    public static string Build(
        BookStyle style,
        string bookTitle,
        string subtitle,
        string authorName,
        IReadOnlyList<StyledChapter> chapters,
        PackWatermark? watermark = null,
        IReadOnlyList<BookStyleFontFile>? fonts = null,
        AuthorAbout? about = null,
        BookIdentifiers? identifiers = null)
    {
        // Blank titles and author names fall back to fixed placeholders, so the title element,
        // byline and running heads are never empty.
        var title = string.IsNullOrWhiteSpace(bookTitle) ? "Untitled" : bookTitle.Trim();
        var author = string.IsNullOrWhiteSpace(authorName) ? "Author" : authorName.Trim();
        // A missing about record is built from the author name; AboutSectionHtml still returns
        // nothing unless that record reports HasPage.
        about ??= AuthorAbout.FromName(author);
        var sb = new System.Text.StringBuilder();
        sb.Append("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\"/>");
        sb.Append("<meta name=\"robots\" content=\"noindex, nofollow\"/>");
        sb.Append("<title>").Append(Encode(title)).Append("</title>");
        // The export always uses print metrics and a non-leaf sheet; Stylesheet canonicalises the
        // format and applies the metrics itself, so the style passed here is the unadjusted one.
        sb.Append("<style>").Append(Stylesheet(style, watermark, leaf: false, fonts: fonts, googleImport: true, format: "print")).Append("</style>");
        sb.Append("</head>");
        // The preset, page size and paper stock go on body as data attributes so the stylesheet
        // can select on them; each value is HTML-encoded.
        sb.Append("<body data-preset=\"").Append(Encode(style.Preset))
            .Append("\" data-page-size=\"").Append(Encode(style.PageSize))
            .Append("\" data-format=\"print\" data-paper=\"").Append(Encode(style.PaperStock)).Append("\">");

        if (watermark is not null)
        {
            sb.Append("<!-- ").Append(Honesty).Append(" Markdown is the source of truth. -->");
            sb.Append("<p class=\"arc-banner\">Review copy · ").Append(Encode(watermark.Line))
                .Append(" · Screenshot still works; revoke the link if it leaks.</p>");
            sb.Append("<div class=\"arc-mark\" aria-hidden=\"true\">").Append(Encode(watermark.Line)).Append("</div>");
        }

        sb.Append("<div class=\"spread\">");
        // The spread's leading running header gets no page number, so a "page" header renders
        // nothing here while title or author headers still appear.
        sb.Append(Running(style.RunningHeader, title, author, null));
        sb.Append("<section class=\"title-page\">");
        if (watermark is not null)
            sb.Append("<p class=\"kicker\">Belretor pack preview</p>");
        sb.Append("<h1>").Append(Encode(title)).Append("</h1>");
        if (!string.IsNullOrWhiteSpace(subtitle))
            sb.Append("<p class=\"subtitle\">").Append(Encode(subtitle.Trim())).Append("</p>");
        sb.Append("<p class=\"byline\">").Append(Encode(author)).Append("</p>");
        sb.Append(IdentifierLinesHtml(identifiers));
        sb.Append("</section>");

        if (chapters.Count > 0)
        {
            sb.Append("<nav class=\"toc print-toc\" aria-label=\"Chapters\"><h2>Contents</h2><ol>");
            // Link targets use SortOrder, matching the article ids written below, so SortOrder
            // must differ between chapters for each link to reach its own chapter.
            foreach (var ch in chapters)
                sb.Append("<li><a href=\"#ch-").Append(ch.SortOrder).Append("\">")
                  .Append(Encode(ChapterHeading.PackLabel(ch.Kind, ch.Number, ch.Title))).Append("</a></li>");
            sb.Append("</ol></nav>");
        }
        // The title page counts as page 1 and the contents list is not counted, so the first
        // chapter's running heads show 2, the second 3, and so on.
        var page = 1;
        var firstChapter = true;
        foreach (var ch in chapters)
        {
            page++;
            // Only the first chapter is flagged first, which adds the first-chapter class when the
            // opener owns its page.
            var packed = ChapterParts(style, ch, firstChapter);
            firstChapter = false;
            sb.Append("<article class=\"chapter\" id=\"ch-").Append(ch.SortOrder).Append("\">");
            sb.Append(Running(style.RunningHeader, title, author, page));
            sb.Append(packed.OpenerHtml);
            sb.Append("<div class=\"chapter-body\">").Append(packed.BodyHtml).Append("</div>");
            sb.Append(Running(style.RunningFooter, title, author, page, footer: true));
            sb.Append("</article>");
        }

        sb.Append(AboutSectionHtml(about));
        if (watermark is not null)
            sb.Append("<footer class=\"colophon\"><p>").Append(Encode(Honesty)).Append("</p></footer>");
        // The closing footer reuses the last chapter's number, or 1 when there are no chapters.
        sb.Append(Running(style.RunningFooter, title, author, page, footer: true));

        sb.Append("</div></body></html>");
        return sb.ToString();
    }

    /// <summary>One HTML document per spread for panel preview.</summary>
    public static IReadOnlyList<StyledPreviewPage> BuildPages(
        BookStyle style,
        string bookTitle,
        string subtitle,
        string authorName,
        IReadOnlyList<StyledChapter> chapters,
        IReadOnlyList<BookStyleFontFile>? fonts = null,
        AuthorAbout? about = null,
        BookIdentifiers? identifiers = null,
        string? format = null)
    {
        var title = string.IsNullOrWhiteSpace(bookTitle) ? "Untitled" : bookTitle.Trim();
        var author = string.IsNullOrWhiteSpace(authorName) ? "Author" : authorName.Trim();
        about ??= AuthorAbout.FromName(author);
        format = PackFormats.Canonical(format);
        style = BookStyleCssMetrics.Apply(style, format);
        var css = Stylesheet(style, watermark: null, leaf: true, fonts: fonts, googleImport: true, format: format);
        // The title page is always page 1; page then tracks the number of the last page added so
        // each new page takes the next one.
        var pages = new List<StyledPreviewPage>
        {
            Page("title", "Title page", TitlePageInner(title, subtitle, author, identifiers), style, title, author, css, 1, format),
        };
        var page = pages.Count;
        if (chapters.Count > 0)
        {
            // Contents are added only when chapters exist, as page 2.
            pages.Add(Page("toc", "Contents", TocInner(chapters), style, title, author, css, page + 1, format));
            page++;
        }
        // Ebooks whose opener does not take a page of its own are laid out as one continuous flow
        // in which chapters share pages; every other case paginates each chapter separately,
        // starting it on a fresh page.
        if (PackFormats.IsEbook(format) && !BookStyleOpeners.OwnsPage(style.ChapterOpener) && chapters.Count > 0)
        {
            foreach (var flow in PaginateFlow(style, chapters, format))
            {
                page++;
                pages.Add(Page("chapter", flow.Label, flow.Html, style, title, author, css, page, format));
            }
        }
        else
        {
            foreach (var ch in chapters)
            {
                var chapterPages = PaginateChapter(style, ch, format);
                for (var i = 0; i < chapterPages.Count; i++)
                {
                    page++;
                    // A chapter split over several pages is labelled with its position, e.g. the
                    // second of three pages reads "Title (2/3)".
                    var label = chapterPages.Count == 1
                        ? ch.Title
                        : $"{ch.Title} ({i + 1}/{chapterPages.Count})";
                    pages.Add(Page("chapter", label, chapterPages[i], style, title, author, css, page, format));
                }
            }
        }

        // The about page is added last and only when the record has a page.
        if (about.HasPage)
        {
            page++;
            pages.Add(Page("about", "About the author", AboutSectionHtml(about), style, title, author, css, page, format));
        }

        return pages;
    }

    /// <summary>One preview spread at a time — avoids embedding the whole book in the desk.</summary>
    public static (int pageCount, StyledPreviewPage page) BuildPageAt(
        BookStyle style,
        string bookTitle,
        string subtitle,
        string authorName,
        IReadOnlyList<StyledChapter> chapters,
        int pageIndex,
        IReadOnlyList<BookStyleFontFile>? fonts = null,
        AuthorAbout? about = null,
        BookIdentifiers? identifiers = null,
        string? format = null)
    {
        var title = string.IsNullOrWhiteSpace(bookTitle) ? "Untitled" : bookTitle.Trim();
        var author = string.IsNullOrWhiteSpace(authorName) ? "Author" : authorName.Trim();
        about ??= AuthorAbout.FromName(author);
        format = PackFormats.Canonical(format);
        style = BookStyleCssMetrics.Apply(style, format);
        var css = Stylesheet(style, watermark: null, leaf: true, fonts: fonts, googleImport: true, format: format);
        // pageIndex is zero-based and negative values are clamped to 0, while page numbers handed
        // to Page stay one-based.
        var want = Math.Max(0, pageIndex);
        StyledPreviewPage? found = null;
        var number = 0;

        // Numbers every page in order but renders only the one whose zero-based position equals
        // want; the rest are counted and discarded, so number ends as the total page count.
        void Add(string kind, string label, string inner)
        {
            number++;
            if (number - 1 != want)
                return;
            found = Page(kind, label, inner, style, title, author, css, number, format);
        }

        // The sequence of Add calls must stay identical to BuildPages, including the paginator
        // choice, or indices and counts drift between the two.
        Add("title", "Title page", TitlePageInner(title, subtitle, author, identifiers));
        if (chapters.Count > 0)
            Add("toc", "Contents", TocInner(chapters));

        // Same paginators as BuildPages.
        if (PackFormats.IsEbook(format) && !BookStyleOpeners.OwnsPage(style.ChapterOpener) && chapters.Count > 0)
        {
            foreach (var flow in PaginateFlow(style, chapters, format))
                Add("chapter", flow.Label, flow.Html);
        }
        else
        {
            foreach (var ch in chapters)
            {
                var chapterPages = PaginateChapter(style, ch, format);
                for (var i = 0; i < chapterPages.Count; i++)
                {
                    var label = chapterPages.Count == 1
                        ? ch.Title
                        : $"{ch.Title} ({i + 1}/{chapterPages.Count})";
                    Add("chapter", label, chapterPages[i]);
                }
            }
        }

        if (about.HasPage)
            Add("about", "About the author", AboutSectionHtml(about));

        // An index past the last page still returns the total count with a placeholder page of
        // kind "empty" and empty HTML.
        var safe = found ?? new StyledPreviewPage("empty", "Preview", "");
        return (number, safe);
    }

    /// <summary>
    /// Percent-escapes the entire document with Uri.EscapeDataString so it can be used as a data
    /// URL.
    /// </summary>
    public static string DataUrl(string html)
    {
        return "data:text/html;charset=utf-8,"
               + Uri.EscapeDataString(html);
    }

    /// <summary>
    /// Canonicalises the format, applies its metrics to the style and hands the resulting preview
    /// page size in inches to BookStyleSheet.Pack, which writes the CSS.
    /// </summary>
    public static string Stylesheet(
        BookStyle style,
        PackWatermark? watermark = null,
        bool leaf = false,
        IReadOnlyList<BookStyleFontFile>? fonts = null,
        bool googleImport = false,
        string? format = null)
    {
        format = PackFormats.Canonical(format);
        style = BookStyleCssMetrics.Apply(style, format);
        var (pageW, pageH) = PackFormats.PreviewInches(style, format);
        return BookStyleSheet.Pack(style, pageW, pageH, watermark, leaf: leaf, fonts: fonts, googleImport: googleImport, format);
    }

    public static string ChapterBodyHtml(BookStyle style, StyledChapter chapter)
        => ChapterParts(style, chapter).BodyHtml;

    public static string ChapterOpenerHtml(BookStyle style, StyledChapter chapter, bool firstChapter = false)
        => ChapterParts(style, chapter, firstChapter).OpenerHtml;

    /// <summary>Body copy starts directly under the label — kicker and title share one text block.</summary>
    public static ChapterPackHtml ChapterParts(BookStyle style, StyledChapter chapter, bool firstChapter = false)
    {
        var blocks = BookStyleBlocks.Classify(
            MarkdownToHtml.ToBlocks(
                MarkdownToHtml.StripLeadingTitle(chapter.BodyMarkdown ?? "", chapter.Title),
                style.SceneBreakGlyph),
            style.SpecialBlocks);
        PackBlock? subtitle = null;
        var body = blocks;
        // A subtitle only counts when it is the very first block; it moves into the opener header
        // and is left out of the body HTML and the returned blocks.
        if (blocks.Count > 0 && BookStyleBlocks.IsSubtitle(blocks[0].CssClass))
        {
            subtitle = blocks[0];
            body = blocks.Skip(1).ToList();
        }

        var opener = ChapterOpener(style, chapter, subtitle, firstChapter);
        var bodyHtml = MarkdownToHtml.ConvertBlocks(body);
        // The drop cap goes into the body HTML here, but the paginators work from Blocks and apply
        // it again on their own first page.
        if (style.DropCap)
            bodyHtml = ApplyDropCap(bodyHtml);
        return new ChapterPackHtml(opener, bodyHtml, body);
    }

    private static string ChapterOpener(
        BookStyle style,
        StyledChapter chapter,
        PackBlock? subtitle = null,
        bool firstChapter = false)
    {
        // With neither number nor title shown and no subtitle, the opener is empty, and the
        // paginators then give it no lines.
        if (!style.ShowChapterNumber && !style.ShowChapterTitle && subtitle is null)
            return "";

        var openerTitlePage = BookStyleOpeners.OwnsPage(style.ChapterOpener);
        var openClass = openerTitlePage ? "chapter-open chapter-title-page" : "chapter-open";
        if (openerTitlePage && firstChapter)
            openClass += " first-chapter";

        var sb = new System.Text.StringBuilder($"<header class=\"{openClass}\">");

        // ChapterHeading supplies a kind label first; only when it returns null, numbers are on
        // and the chapter is numbered does the code build one, e.g. a null Number with SortOrder 4
        // gives "Chapter 4".
        var numberLabel = ChapterHeading.OpenerLabel(chapter.Kind, chapter.Number);
        if (numberLabel is null && style.ShowChapterNumber && chapter.Numbered)
            numberLabel = "Chapter " + (chapter.Number ?? chapter.SortOrder);

        // Kinds that do not print a number still show their label even when chapter numbers are
        // switched off.
        var showNumber = numberLabel is not null
            && (style.ShowChapterNumber || !ChapterKinds.PrintsNumber(chapter.Kind));
        var suppliedByTitle = ChapterHeading.TitleSuppliesKindLabel(chapter.Kind, chapter.Title);
        // When the title already carries the kind label and titles are shown, the kicker is
        // dropped so the label is not printed twice.
        var renderNumber = showNumber && numberLabel is not null && (!suppliedByTitle || !style.ShowChapterTitle);
        var renderTitle = style.ShowChapterTitle;

        if (renderNumber || renderTitle)
        {
            sb.Append("<h1 class=\"chapter-heading\">");
            if (renderNumber)
                sb.Append("<span class=\"chapter-kicker chapter-number\">").Append(Encode(numberLabel!)).Append("</span>");
            if (renderTitle)
                sb.Append("<span class=\"chapter-title\">").Append(Encode(chapter.Title)).Append("</span>");
            sb.Append("</h1>");
        }

        if (subtitle is not null)
            sb.Append(MarkdownToHtml.ConvertBlocks([subtitle]));

        sb.Append("</header>");
        return sb.ToString();
    }

    private static string Running(string kind, string title, string author, int? pageNumber, bool footer = false)
    {
        // Maps the style's header or footer kind to text; unknown kinds, and "page" with no page
        // number, yield an empty string, which emits no element.
        var text = kind switch
        {
            "title" => title,
            "author" => author,
            "title_author" => title + " · " + author,
            "page" => pageNumber?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
            _ => "",
        };
        if (string.IsNullOrWhiteSpace(text)) return "";
        var tag = footer ? "footer" : "header";
        var cls = footer ? "running-footer" : "running-header";
        return $"<{tag} class=\"{cls}\">{Encode(text)}</{tag}>";
    }

    /// <summary>Drop cap = CSS only: style the first rendered character, keep one text node.</summary>
    private static string ApplyDropCap(string bodyHtml)
    {
        var search = 0;
        while (search < bodyHtml.Length)
        {
            var open = bodyHtml.IndexOf("<p", search, StringComparison.Ordinal);
            if (open < 0) return bodyHtml;
            var tagEnd = bodyHtml.IndexOf('>', open);
            if (tagEnd < 0) return bodyHtml;

            var tag = bodyHtml[open..(tagEnd + 1)];
            if (tag.Contains("chapter-subtitle", StringComparison.Ordinal)
                || tag.Contains("chapter-dateline", StringComparison.Ordinal)
                || tag.Contains("system-line", StringComparison.Ordinal)
                || tag.Contains("system-block", StringComparison.Ordinal)
                || tag.Contains("scene-break", StringComparison.Ordinal)
                || tag.Contains("message-block", StringComparison.Ordinal)
                || tag.StartsWith("<div", StringComparison.Ordinal))
            {
                // Excluded paragraphs are stepped over and the search resumes after their tag.
                search = tagEnd + 1;
                continue;
            }

            var letterStart = FirstLetterIndex(bodyHtml, tagEnd + 1);
            // Only the first eligible paragraph is tried: if it does not open with a letter, e.g.
            // it starts with a digit, the HTML comes back unchanged.
            if (letterStart < 0) return bodyHtml;

            var letter = bodyHtml[letterStart];
            // An existing class attribute gets drop-cap prepended to its value; otherwise a new
            // class attribute is inserted just before the closing '>'.
            var newTag = tag.Contains("class=", StringComparison.Ordinal)
                ? tag.Replace("class=\"", "class=\"drop-cap ", StringComparison.Ordinal)
                : tag.Insert(tag.Length - 1, " class=\"drop-cap\"");

            return bodyHtml[..open]
                   + newTag
                   + bodyHtml[(tagEnd + 1)..letterStart]
                   + "<span class=\"drop-cap-letter\">"
                   + letter
                   + "</span>"
                   + bodyHtml[(letterStart + 1)..];
        }

        return bodyHtml;
    }

    /// <summary>
    /// Returns the index of the first letter at or after start, skipping whole tags, whitespace and
    /// the listed opening quote characters and '&amp;'; any other character first, an unclosed tag
    /// or the end of the string gives -1.
    /// </summary>
    private static int FirstLetterIndex(string html, int start)
    {
        var i = start;
        while (i < html.Length)
        {
            if (html[i] == '<')
            {
                var close = html.IndexOf('>', i);
                if (close < 0) return -1;
                i = close + 1;
                continue;
            }

            if (char.IsWhiteSpace(html[i])
                || html[i] is '"' or '\'' or '«' or '‘' or '“' or '&')
            {
                i++;
                continue;
            }

            if (!char.IsLetter(html[i])) return -1;
            return i;
        }

        return -1;
    }

    /// <summary>
    /// Wraps one page's inner HTML in a standalone document with the shared CSS, so each preview
    /// page renders on its own.
    /// </summary>
    private static StyledPreviewPage Page(
        string kind,
        string label,
        string inner,
        BookStyle style,
        string title,
        string author,
        string css,
        int pageNumber,
        string format)
    {
        var sb = new System.Text.StringBuilder();
        // Running heads appear only on chapter pages in non-ebook formats; title, contents and
        // about pages never get them.
        var showPrintRunning = !PackFormats.IsEbook(format);
        // Odd page numbers are marked recto and even ones verso, e.g. the title page (1) is recto
        // and the contents page (2) verso.
        var printSideClass = pageNumber % 2 == 1 ? "recto" : "verso";
        sb.Append("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\"/>");
        sb.Append("<title>").Append(Encode(label)).Append("</title>");
        sb.Append("<style>").Append(css).Append("</style></head><body data-page=\"");
        sb.Append(kind).Append("\" data-format=\"")
            .Append(format).Append("\"");
        sb.Append(" data-side=\"").Append(printSideClass).Append("\"");
        sb.Append(" data-paper=\"").Append(Encode(style.PaperStock)).Append("\">");
        sb.Append("<div class=\"spread\">");
        if (showPrintRunning && kind == "chapter")
            sb.Append(Running(style.RunningHeader, title, author, pageNumber));
        sb.Append(inner);
        if (showPrintRunning && kind == "chapter")
            sb.Append(Running(style.RunningFooter, title, author, pageNumber, footer: true));
        sb.Append("</div></body></html>");
        return new StyledPreviewPage(kind, label, sb.ToString());
    }

    /// <summary>
    /// Same title block as Build writes, but without the preview kicker, since preview pages carry
    /// no watermark.
    /// </summary>
    private static string TitlePageInner(string title, string subtitle, string author, BookIdentifiers? identifiers = null)
    {
        var sb = new System.Text.StringBuilder("<section class=\"title-page\">");
        sb.Append("<h1>").Append(Encode(title)).Append("</h1>");
        if (!string.IsNullOrWhiteSpace(subtitle))
            sb.Append("<p class=\"subtitle\">").Append(Encode(subtitle.Trim())).Append("</p>");
        sb.Append("<p class=\"byline\">").Append(Encode(author)).Append("</p>");
        sb.Append(IdentifierLinesHtml(identifiers));
        sb.Append("</section>");
        return sb.ToString();
    }

    /// <summary>Author bio page; verso pairing happens via <c>pdf-about</c> CSS in print.</summary>
    public static string AboutSectionHtml(AuthorAbout? about, string? imageSrc = null)
    {
        // Returns an empty string for a null record or one without a page, so callers can append
        // the result unconditionally.
        if (about is null || !about.HasPage)
            return "";
        var sb = new System.Text.StringBuilder("<section class=\"about-author pdf-about\">");
        sb.Append("<h2>About the author</h2>");
        // A caller-supplied image source wins; otherwise the portrait bytes are embedded as a data
        // URL, and with neither no image element is written.
        var src = imageSrc;
        if (string.IsNullOrWhiteSpace(src) && about.HasPortrait)
            src = PortraitDataUrl(about);
        if (!string.IsNullOrWhiteSpace(src))
            sb.Append("<p class=\"author-portrait\"><img src=\"")
                .Append(Encode(src))
                .Append("\" alt=\"").Append(Encode(about.Name)).Append("\"/></p>");
        sb.Append("<p class=\"byline\">").Append(Encode(about.Name)).Append("</p>");
        // The link target comes from Href, while the visible text is the trimmed Website value.
        if (!string.IsNullOrWhiteSpace(about.Website))
            sb.Append("<p class=\"author-website\"><a href=\"").Append(Encode(about.Href))
                .Append("\">")
                .Append(Encode(about.Website.Trim()))
                .Append("</a></p>");
        foreach (var para in SplitParagraphs(about.Bio))
            sb.Append("<p>").Append(Encode(para)).Append("</p>");
        sb.Append("</section>");
        return sb.ToString();
    }

    public static string PortraitFileName(AuthorAbout about)
    {
        // A missing content type is treated as PNG before CoverRules picks the extension.
        var ext = CoverRules.Extension(about.PortraitContentType ?? "image/png");
        return "about-portrait." + ext;
    }

    public static string? PortraitDataUrl(AuthorAbout? about)
    {
        // Returns null unless a portrait is flagged and its bytes are non-empty; a blank content
        // type falls back to image/png.
        if (about is null || !about.HasPortrait || about.PortraitBytes is not { Length: > 0 } bytes)
            return null;
        var type = string.IsNullOrWhiteSpace(about.PortraitContentType) ? "image/png" : about.PortraitContentType;
        return "data:" + type + ";base64," + Convert.ToBase64String(bytes);
    }

    public static string IdentifierLinesHtml(BookIdentifiers? identifiers)
    {
        // Returns an empty string when there are no identifiers; a line break is written only when
        // both ISBNs are present.
        if (identifiers is null || !identifiers.HasAny)
            return "";
        var sb = new System.Text.StringBuilder("<p class=\"isbns\">");
        if (!string.IsNullOrWhiteSpace(identifiers.EbookIsbn))
            sb.Append("Ebook ISBN ").Append(Encode(identifiers.EbookIsbn.Trim()));
        if (!string.IsNullOrWhiteSpace(identifiers.PrintIsbn))
        {
            if (!string.IsNullOrWhiteSpace(identifiers.EbookIsbn))
                sb.Append("<br/>");
            sb.Append("Print ISBN ").Append(Encode(identifiers.PrintIsbn.Trim()));
        }
        sb.Append("</p>");
        return sb.ToString();
    }

    public static IReadOnlyList<string> SplitParagraphs(string? text)
    {
        // Line endings are normalised before splitting on blank lines, and pieces are trimmed with
        // empty ones dropped, e.g. "a\r\n\r\n\r\nb" gives "a" and "b".
        if (string.IsNullOrWhiteSpace(text))
            return Array.Empty<string>();
        return text.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split("\n\n", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Unlike Build's contents list, entries carry no links, because each preview page is a
    /// separate document.
    /// </summary>
    private static string TocInner(IReadOnlyList<StyledChapter> chapters)
    {
        var sb = new System.Text.StringBuilder("<nav class=\"toc print-toc\" aria-label=\"Chapters\"><h2>Contents</h2><ol>");
        foreach (var ch in chapters)
            sb.Append("<li>").Append(Encode(ChapterHeading.PackLabel(ch.Kind, ch.Number, ch.Title))).Append("</li>");
        sb.Append("</ol></nav>");
        return sb.ToString();
    }

    /// <summary>Approximate per-chapter pagination for desk preview (not Vellum).</summary>
    private static IReadOnlyList<string> PaginateChapter(BookStyle style, StyledChapter chapter, string format)
    {
        var packed = ChapterParts(style, chapter);
        var blocks = packed.Blocks;
        var opener = packed.OpenerHtml;
        var linesPerPage = LinesPerPage(style, format);
        var charsPerLine = CharsPerLine(style, format);
        var pages = new List<string>();
        var current = new System.Text.StringBuilder();
        var titlePage = BookStyleOpeners.OwnsPage(style.ChapterOpener) && opener.Length > 0;
        var used = titlePage ? 0 : opener.Length > 0 ? OpenerLines(format) : 0;
        var firstBodyPage = true;

        void Flush()
        {
            // A flush with nothing accumulated is skipped once a page exists, so no blank pages
            // appear, but the first flush always goes through, so every chapter yields at least
            // one page.
            if (current.Length == 0 && pages.Count > 0) return;
            var body = current.ToString();
            if (style.DropCap && firstBodyPage)
                body = ApplyDropCap(body);
            // The inline opener goes only on the first body page and never when it already has its
            // own page; the drop cap likewise touches only that first body page.
            var html = (titlePage || !firstBodyPage ? "" : opener)
                       + "<div class=\"chapter-body\">"
                       + body
                       + "</div>";
            pages.Add(WrapChapter(html));
            current.Clear();
            used = 0;
            firstBodyPage = false;
        }

        if (titlePage)
            pages.Add(WrapChapter(opener));

        WriteBlocks(blocks, linesPerPage, charsPerLine, ref used, current, Flush);
        // A chapter with an own-page opener and an empty body ends with just the opener page,
        // because pages is already non-empty.
        if (current.Length > 0 || pages.Count == 0)
            Flush();
        return pages;
    }

    /// <summary>One continuous reading flow; openers re-label the running section, never start a fixed "new page".</summary>
    private static IReadOnlyList<(string Label, string Html)> PaginateFlow(
        BookStyle style,
        IReadOnlyList<StyledChapter> chapters,
        string format)
    {
        var linesPerPage = LinesPerPage(style, format);
        var charsPerLine = CharsPerLine(style, format);
        var pages = new List<(string Label, string Html)>();
        var current = new System.Text.StringBuilder();
        var used = 0;
        var bodyOpen = false;
        var firstBody = true;
        string label = chapters.Count > 0 ? chapters[0].Title : "Chapter";

        // Each page's body div is opened lazily before the first block and closed on flush or
        // before an opener, so openers never sit inside a body div and every page's div is closed.
        void OpenBodyIfNeeded()
        {
            if (bodyOpen) return;
            current.Append("<div class=\"chapter-body\">");
            bodyOpen = true;
        }

        void CloseBody()
        {
            if (!bodyOpen) return;
            current.Append("</div>");
            bodyOpen = false;
        }

        void Flush()
        {
            if (current.Length == 0 && pages.Count > 0) return;
            CloseBody();
            var body = current.ToString();
            // The drop cap goes only on the flow's first page, inside its first body div.
            if (style.DropCap && firstBody)
                body = ApplyDropCapToBody(body);
            pages.Add((label, WrapChapter(body)));
            current.Clear();
            used = 0;
            firstBody = false;
        }

        var firstFlow = true;
        foreach (var ch in chapters)
        {
            var packed = ChapterParts(style, ch, firstFlow);
            firstFlow = false;
            var opener = packed.OpenerHtml;
            if (opener.Length > 0)
            {
                var cost = OpenerLines(format);
                // An opener that would overflow a page that already has content starts a fresh
                // page, and it takes over the label only when it opens that page.
                if (used > 0 && current.Length > 0 && used + cost > linesPerPage)
                    Flush();
                if (current.Length == 0)
                    label = ch.Title;
                CloseBody();
                current.Append(opener);
                used += cost;
            }

            WriteBlocks(
                packed.Blocks,
                linesPerPage,
                charsPerLine,
                ref used,
                current,
                () =>
                {
                    // A page break inside a chapter labels the new page with that chapter's title.
                    Flush();
                    label = ch.Title;
                },
                beforeBody: OpenBodyIfNeeded);
        }

        if (current.Length > 0 || pages.Count == 0)
            Flush();
        return pages;
    }

    private static string ApplyDropCapToBody(string html)
    {
        // Applies the drop cap only to the text between the first chapter-body marker and the
        // first closing div after it; without both, the HTML is returned unchanged.
        const string marker = "<div class=\"chapter-body\">";
        var open = html.IndexOf(marker, StringComparison.Ordinal);
        if (open < 0) return html;
        var bodyStart = open + marker.Length;
        var bodyEnd = html.IndexOf("</div>", bodyStart, StringComparison.Ordinal);
        if (bodyEnd < 0) return html;
        var body = html[bodyStart..bodyEnd];
        return html[..bodyStart] + ApplyDropCap(body) + html[bodyEnd..];
    }

    private static string WrapChapter(string inner) =>
        "<article class=\"chapter\">" + inner + "</article>";

    private static void WriteBlocks(
        IEnumerable<PackBlock> blocks,
        int linesPerPage,
        int charsPerLine,
        ref int used,
        System.Text.StringBuilder current,
        Action flush,
        Action? beforeBody = null)
    {
        // Blocks are cut into pieces and each piece is placed; a new page starts only when the
        // current page already holds content and the piece would push past the budget, so a piece
        // larger than a whole page still lands on an empty page instead of flushing forever.
        foreach (var block in blocks)
        {
            foreach (var piece in PiecesForPage(block, used, linesPerPage, charsPerLine))
            {
                var cost = LineCost(piece, charsPerLine);
                if (used > 0 && current.Length > 0 && used + cost > linesPerPage)
                    flush();
                // beforeBody runs after any flush, so the flow reopens its body div on the new
                // page before the piece is written.
                beforeBody?.Invoke();
                current.Append(BlockHtml(piece));
                used += cost;
            }
        }
    }

    private static IEnumerable<PackBlock> PiecesForPage(
        PackBlock block,
        int used,
        int linesPerPage,
        int charsPerLine)
    {
        // The first piece is sized to the lines left on the current page (at least one); the rest
        // is rejoined and re-split at a page budget of linesPerPage minus 2, at least 4 lines.
        // E.g. 30 lines per page, 26 used and 60 characters per line give a first piece of up to
        // 240 characters, then pieces of up to 1680.
        var remaining = Math.Max(1, linesPerPage - used);
        var pieces = SplitBlock(block, charsPerLine, remaining).ToList();
        if (pieces.Count == 0)
            yield break;

        yield return pieces[0];
        if (pieces.Count == 1)
            yield break;

        var restText = string.Join(' ', pieces.Skip(1).Select(p => p.Text));
        var rest = block with { Text = restText };
        foreach (var piece in SplitBlock(rest, charsPerLine, Math.Max(4, linesPerPage - 2)))
            yield return piece;
    }

    private static IEnumerable<PackBlock> SplitBlock(PackBlock block, int charsPerLine, int maxLines)
    {
        switch (block.Kind)
        {
            case PackBlockKind.Paragraph:
            case PackBlockKind.Quote:
            {
                // Only paragraphs and quotes are split, greedily by whole words, within a budget
                // of at least 20 characters; other kinds come back whole.
                var budget = Math.Max(20, charsPerLine * maxLines);
                var text = block.Text ?? "";
                if (text.Length <= budget)
                {
                    yield return block;
                    yield break;
                }

                var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var chunk = new System.Text.StringBuilder();
                foreach (var w in words)
                {
                    var next = chunk.Length == 0 ? w : chunk + " " + w;
                    // A word that alone exceeds the budget still becomes its own piece rather than
                    // being broken, and runs of spaces collapse to one.
                    if (chunk.Length > 0 && next.Length > budget)
                    {
                        yield return block with { Text = chunk.ToString() };
                        chunk.Clear();
                        chunk.Append(w);
                        continue;
                    }

                    chunk.Clear();
                    chunk.Append(next);
                }

                if (chunk.Length > 0)
                    yield return block with { Text = chunk.ToString() };
                yield break;
            }
            default:
                yield return block;
                break;
        }
    }

    private static string BlockHtml(PackBlock block) =>
        MarkdownToHtml.ConvertBlocks([block]);

    private static int LineCost(PackBlock block, int charsPerLine)
    {
        // Headings cost 5 lines at level 1 or above (3 otherwise), scene breaks 3, lists one per
        // item, and text blocks their length over characters per line rounded up, at least 1; e.g.
        // 130 characters at 60 per line cost 3. Subtitle and panel blocks add 2 more.
        var perLine = Math.Max(8, charsPerLine);
        var baseCost = block.Kind switch
        {
            PackBlockKind.Heading => block.Level <= 1 ? 5 : 3,
            PackBlockKind.SceneBreak => 3,
            PackBlockKind.List => Math.Max(1, block.Items?.Count ?? 1),
            _ => Math.Max(1, (int)Math.Ceiling((block.Text?.Length ?? 0) / (double)perLine)),
        };

        if (BookStyleBlocks.IsSubtitle(block.CssClass))
            return baseCost + 2;
        if (BookStyleBlocks.IsPanel(block.CssClass))
            return baseCost + 2;
        return baseCost;
    }

    /// <summary>
    /// Lines charged for an inline opener: 4 in ebooks, 6 in print.
    /// </summary>
    private static int OpenerLines(string format) =>
        PackFormats.IsEbook(format) ? 4 : 6;

    /// <summary>
    /// Print uses the style's margins, plus 0.25in at the bottom when a running footer is set;
    /// ebooks derive margins from the reader body size. E.g. a 9in page with 0.75in margins and a
    /// footer leaves 7.25in; 11pt at 1.3 line height is about 0.199in per line, giving 36 lines.
    /// The result is never below 8.
    /// </summary>
    private static int LinesPerPage(BookStyle style, string format)
    {
        var (_, pageH) = PackFormats.PreviewInches(style, format);
        decimal marginTop, marginBottom, bodyPt, lineHeight, factor;
        var ebook = PackFormats.IsEbook(format);
        if (ebook)
        {
            bodyPt = PackFormats.ReaderBodyPt(style.BodySizePt);
            lineHeight = PackFormats.ReaderLineHeight(style.LineHeight);
            marginTop = bodyPt * 0.85m / 72m;
            marginBottom = bodyPt * 1.1m / 72m;
            factor = 1m;
        }
        else
        {
            bodyPt = style.BodySizePt;
            lineHeight = style.LineHeight;
            marginTop = style.MarginTopIn;
            marginBottom = style.MarginBottomIn;
            if (style.RunningFooter != "none") marginBottom += 0.25m;
            factor = 1m;
        }

        var available = pageH - marginTop - marginBottom;
        var lineIn = Math.Max(0.12m, bodyPt * lineHeight / 72m);
        return Math.Max(8, (int)Math.Floor(available / lineIn * factor));
    }

    /// <summary>
    /// Assumes an average character is 0.42em wide; e.g. a 6in page with 0.75in inside and 0.5in
    /// outside margins at 11pt fits 74 characters. Ebooks use 0.9em side margins, and the result is
    /// never below 20.
    /// </summary>
    private static int CharsPerLine(BookStyle style, string format)
    {
        var (pageW, _) = PackFormats.PreviewInches(style, format);
        decimal inside, outside, bodyPt;
        if (PackFormats.IsEbook(format))
        {
            bodyPt = PackFormats.ReaderBodyPt(style.BodySizePt);
            inside = outside = bodyPt * 0.9m / 72m;
        }
        else
        {
            bodyPt = style.BodySizePt;
            inside = style.MarginInsideIn;
            outside = style.MarginOutsideIn;
        }
        var available = pageW - inside - outside;
        var avgCharW = Math.Max(0.06m, bodyPt * 0.42m / 72m);
        return Math.Max(20, (int)Math.Floor(available / avgCharW));
    }

    private static string Encode(string value) => System.Net.WebUtility.HtmlEncode(value);
}

/// <summary>
/// Kind is "title", "toc", "chapter", "about" or "empty"; Html is a complete standalone document.
/// </summary>
public sealed record StyledPreviewPage(string Kind, string Label, string Html);

/// <summary>
/// Blocks are the body blocks without any leading subtitle that was moved into OpenerHtml.
/// </summary>
public sealed record ChapterPackHtml(
    string OpenerHtml,
    string BodyHtml,
    IReadOnlyList<PackBlock> Blocks);
