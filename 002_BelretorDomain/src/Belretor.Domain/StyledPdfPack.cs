/*
 * Lays a book out as a PDF page by page and returns the file's bytes: a title page, a contents
 * page when there are chapters, every chapter, an author page when one is wanted, and a closing
 * notice when the pack is watermarked. Build turns the style's inch measurements into points,
 * embeds uploaded faces or falls back to Standard 14 ones, and hands everything to one Layout.
 * Layout's public methods must run in that order, because each draws on the current page and moves
 * the shared baseline cursor down it. NewPage finishes the previous page, including its footer,
 * before opening the next. Each face checks every character it measures or draws, and throws
 * PdfExportTextException for one it cannot set.
 */
using System.Globalization;
using Belretor.Domain.Entities;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts;
using UglyToad.PdfPig.Fonts.TrueType;
using UglyToad.PdfPig.Fonts.TrueType.Parser;
using UglyToad.PdfPig.Writer;

namespace Belretor.Domain;

/// <summary>
///     The styled PDF writer.
///     <para>
///     PDF has no flow layout, so this class lays the text out itself. Text is
///     set word by word at the resolved width, ragged-right or justified, with
///     a chapter opener, running heads and feet, a first-line indent that
///     follows prose only, and a drop cap for the first paragraph of each
///     chapter where the style asks for one. Page size and margins come from
///     the resolved style.
///     </para>
///     <para>
///     The pack is a preview, not Vellum-quality print: Belretor writes no
///     IngramSpark or KDP settings and only ever offers the file back.
///     </para>
/// </summary>
public static class StyledPdfPack
{
    /// <summary>
    /// PDF user space counts 72 points to the inch, so each style measurement in inches is
    /// multiplied by this value; a 0.75 inch margin becomes 54 points.
    /// </summary>
    private const double PointsPerInch = 72.0;

    /// <summary>
    ///     The whole pack as a PDF, with or without the watermark.
    /// </summary>
    public static byte[] Build(BookStyle style, string bookTitle, string subtitle, string authorName,
        IReadOnlyList<StyledChapter> chapters, PackWatermark? watermark = null,
        IReadOnlyList<BookStyleFontFile>? fonts = null, AuthorAbout? about = null,
        BookIdentifiers? identifiers = null)
    {
        // Blank or whitespace-only names get placeholders, so the title page, running heads and
        // document information always have text.
        var title = string.IsNullOrWhiteSpace(bookTitle) ? "Untitled" : bookTitle.Trim();
        var author = string.IsNullOrWhiteSpace(authorName) ? "Author" : authorName.Trim();

        // A 6 by 9 inch trim, for example, gives a page of 432 by 648 points.
        var inches = BookStylePageSizes.Inches(style.PageSize);
        var widthPt = (double)inches.Width * PointsPerInch;
        var heightPt = (double)inches.Height * PointsPerInch;
        var topPt = (double)style.MarginTopIn * PointsPerInch;
        var bottomPt = (double)style.MarginBottomIn * PointsPerInch;
        var insidePt = (double)style.MarginInsideIn * PointsPerInch;
        var outsidePt = (double)style.MarginOutsideIn * PointsPerInch;

        // The builder is disposed when Build returns, after its bytes have been produced.
        using var builder = new PdfDocumentBuilder();
        builder.DocumentInformation.Title = Printable(title);
        builder.DocumentInformation.Author = Printable(author);
        builder.DocumentInformation.Creator = "Belretor";

        // A font set on the element itself takes precedence over the style-wide body or heading
        // family.
        var bodyFamily = BookStyleElements.Resolve(style, "body").Font ?? style.BodyFont;
        var headingFamily = BookStyleElements.Resolve(style, "chapter_title").Font ?? style.HeadingFont;
        var bodyMono = BookStyleFonts.IsMonospace(bodyFamily);
        var headingMono = BookStyleFonts.IsMonospace(headingFamily);

        // Each of these five faces first tries an uploaded file of the family. If none can be
        // used, it falls back to a Standard 14 face of the same weight and slant, from the Courier
        // set when the family is monospaced and from Helvetica otherwise.
        var body = AddFace(builder, fonts, bodyFamily, 400, false,
            bodyMono ? Standard14Fonts.Standard14Font.Courier : Standard14Fonts.Standard14Font.Helvetica);
        var heading = AddFace(builder, fonts, headingFamily, 700, false,
            headingMono ? Standard14Fonts.Standard14Font.CourierBold : Standard14Fonts.Standard14Font.HelveticaBold);
        var italic = AddFace(builder, fonts, bodyFamily, 400, true,
            bodyMono ? Standard14Fonts.Standard14Font.CourierOblique : Standard14Fonts.Standard14Font.HelveticaOblique);
        var bold = AddFace(builder, fonts, bodyFamily, 700, false,
            bodyMono ? Standard14Fonts.Standard14Font.CourierBold : Standard14Fonts.Standard14Font.HelveticaBold);
        var boldItalic = AddFace(builder, fonts, bodyFamily, 700, true,
            bodyMono ? Standard14Fonts.Standard14Font.CourierBoldOblique : Standard14Fonts.Standard14Font.HelveticaBoldOblique);
        // Code and letter text always use Courier, whatever fonts were supplied.
        var mono = StandardFace(builder, Standard14Fonts.Standard14Font.Courier);
        var monoItalic = StandardFace(builder, Standard14Fonts.Standard14Font.CourierOblique);

        // Only the exact Alignment value "justified" turns on justification; any other value sets
        // text ragged-right.
        var layout = new Layout(builder, body, heading, italic, bold, boldItalic, mono, monoItalic,
            widthPt, heightPt, topPt, bottomPt, insidePt, outsidePt,
            (double)style.BodySizePt, (double)style.LineHeight,
            style.Alignment == "justified", style, title, author, watermark);

        // When the author wrote no about page, one is made from their name.
        var biography = about ?? AuthorAbout.FromName(author);

        // TitlePage opens the first page, so it must come first. Finish must come last, because
        // the final page's footer is drawn only when a page is closed.
        layout.TitlePage(title, subtitle, author, identifiers);
        if (chapters.Count > 0) layout.Contents(chapters);
        foreach (var chapter in chapters) layout.Chapter(chapter);
        if (biography.HasPage) layout.About(biography);
        // The closing notice page exists only in a watermarked pack.
        if (watermark is not null) layout.Colophon();
        layout.Finish();

        // Build must come after Finish, or the last page would lack its running footer.
        return builder.Build();
    }

    /// <summary>The number of pages in a PDF, read from the document itself.</summary>
    public static int CountPages(byte[] pdf)
    {
        // PdfPig parses the bytes, and the document is disposed once the count has been read.
        using var document = PdfDocument.Open(pdf);
        return document.NumberOfPages;
    }

    /// <summary>
    /// A null value becomes an empty string. Each break or tab becomes one space, so "A\r\nB" turns
    /// into "A  B" with two spaces, which the word splitter later treats as one gap.
    /// </summary>
    internal static string Printable(string value)
    {
        // PDF text is a string literal: line breaks and tabs would corrupt it.
        return (value ?? "").Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ');
    }

    /// <summary>
    ///     WinAnsi, which is what the Standard 14 faces encode. A Windows code
    ///     page character that is not in it would be drawn as <c>.notdef</c> –
    ///     invisible – or worse, put another glyph on the page.
    /// </summary>
    private static bool IsWinAnsi(char c) =>
        c is >= ' ' and <= '~'
        || c is >= '\u00a0' and <= '\u00ff'
        || c is 'Œ' or 'œ' or 'Š' or 'š' or 'Ÿ' or 'Ž' or 'ž' or 'ƒ' or 'ˆ' or '˜' or '–' or '—'
            or '‘' or '’' or '‚' or '“' or '”' or '„' or '†' or '‡' or '•' or '…' or '‰' or '‹' or '›'
            or '€' or '™';

    /// <summary>
    ///     The embedded face for a family and weight, and the Unicode it covers.
    ///     A face that cannot be parsed falls back to the Standard 14 face of the
    ///     nearest shape rather than failing the export.
    /// </summary>
    private static PdfFace AddFace(PdfDocumentBuilder builder, IReadOnlyList<BookStyleFontFile>? fonts,
        string family, int weight, bool italic, Standard14Fonts.Standard14Font fallback)
    {
        // PickFace may return the nearest face rather than an exact one, and a file is embedded
        // only when BookFontRules allows its format in a PDF.
        var file = PickFace(fonts, family, weight, italic);
        if (file is not null && BookFontRules.CanEmbedInPdf(file.Format))
        {
            try
            {
                // The file is parsed separately so that its Windows Unicode cmap can answer
                // coverage questions. A failure in parsing or in adding the font drops through to
                // the Standard 14 fallback.
                var parsed = TrueTypeFontParser.Parse(new TrueTypeDataBytes(file.Bytes));
                var added = builder.AddTrueTypeFont(file.Bytes);
                return new PdfFace(added, code =>
                {
                    // Glyph index 0 is .notdef, so a code that maps to it counts as unsupported. A
                    // font without a Windows Unicode cmap reports no character as supported.
                    var map = parsed.WindowsUnicodeCMap;
                    return map is not null && map.CharacterCodeToGlyphIndex(code) != 0;
                });
            }
            catch
            {
                // A face that cannot be parsed is not a reason to fail an export.
            }
        }
        // Reached when no file matched, the format cannot be embedded, or the file failed to load.
        return StandardFace(builder, fallback);
    }

    private static PdfFace StandardFace(PdfDocumentBuilder builder, Standard14Fonts.Standard14Font font)
    {
        // Coverage is the WinAnsi set: 'é' (U+00E9) passes, while 'ł' (U+0142) is rejected by
        // Validate before it reaches the page.
        return new PdfFace(builder.AddStandard14Font(font), code => code <= 0xffff && IsWinAnsi((char)code));
    }

    /// <summary>
    ///     The face for a family and weight, from the supplied files. Matching is
    ///     on family, weight and italic; when the exact face is missing the
    ///     nearest one is used rather than falling back to the standard set.
    /// </summary>
    private static BookStyleFontFile? PickFace(IReadOnlyList<BookStyleFontFile>? fonts, string family,
        int weight, bool italic)
    {
        // With no uploaded fonts, every face falls back to the standard set.
        if (fonts is null || fonts.Count == 0) return null;
        // Family names match regardless of case.
        var candidates = fonts.Where(font => string.Equals(font.Family, family, StringComparison.OrdinalIgnoreCase)).ToList();
        if (candidates.Count == 0) return null;
        // The order of preference is exact weight and slant, then the same slant at any weight,
        // then the first file of the family. For example, a request for 700 italic with only 400
        // regular and 400 italic on hand gets 400 italic.
        return candidates.FirstOrDefault(font => font.Weight == weight && font.Italic == italic)
            ?? candidates.FirstOrDefault(font => font.Italic == italic)
            ?? candidates[0];
    }

    /// <summary>The font faces the layout uses, embedded or substituted.</summary>
    private sealed record PdfFace(PdfDocumentBuilder.AddedFont Added, Func<int, bool> Supports)
    {
        /// <summary>Throws if the text holds a character this face cannot draw.</summary>
        public void Validate(string text)
        {
            // Runes are walked so a surrogate pair arrives as one value; anything above the Basic
            // Multilingual Plane, such as U+1F600, is rejected before Supports is asked.
            foreach (var rune in text.EnumerateRunes())
            {
                if (rune.Value > 0xffff || !Supports(rune.Value))
                    throw new PdfExportTextException(rune.Value);
            }
        }
    }

    /// <summary>The page layout state: current position, page numbering and the page being built.</summary>
    private sealed class Layout(
        PdfDocumentBuilder builder,
        PdfFace bodyFont,
        PdfFace headingFont,
        PdfFace italicFont,
        PdfFace boldFont,
        PdfFace boldItalicFont,
        PdfFace monoFont,
        PdfFace monoItalicFont,
        double width,
        double height,
        double marginTop,
        double marginBottom,
        double marginInside,
        double marginOutside,
        double bodySize,
        double lineHeight,
        bool justify,
        BookStyle style,
        string bookTitle,
        string author,
        PackWatermark? watermark)
    {
        /// <summary>
        /// Left is marginInside on every page, so the margins are not mirrored between facing
        /// pages.
        /// </summary>
        private double ContentWidth => width - marginInside - marginOutside;
        private double Left => marginInside;
        /// <summary>
        /// The distance from baseline to baseline for body text; 11 points at a line height of 1.4
        /// gives 15.4 points.
        /// </summary>
        private double LineAdvance => bodySize * lineHeight;
        /// <summary>
        /// The first-line indent is in ems of the body size, and it is 0 when the style sets none;
        /// 1.5 em at 11 points gives 16.5 points.
        /// </summary>
        private readonly double _indent = (double)BookStyleElements.Resolve(style, "body").FirstLineIndentEm.GetValueOrDefault()
            * (double)style.BodySizePt;
        /// <summary>
        /// A drop cap is 3.1 ems tall unless the style sizes it.
        /// </summary>
        private readonly double _dropCapEm = (double)(BookStyleElements.Resolve(style, "drop_cap").SizeEm ?? 3.1m);

        /// <summary>
        /// The page being drawn; it stays set after EndPage, and Measure and Center do nothing
        /// useful until the first page exists.
        /// </summary>
        private PdfPageBuilder? _page;
        /// <summary>
        /// The baseline of the next line, in points up from the page bottom, since PDF's origin is
        /// the lower-left corner; it decreases as text is set.
        /// </summary>
        private double _y;
        private int _pageNumber;
        /// <summary>
        /// Whether the current page was opened with running heads, which decides whether EndPage
        /// draws its footer.
        /// </summary>
        private bool _running;

        /// <summary>Title, subtitle and byline, optically a little above centre.</summary>
        public void TitlePage(string title, string subtitle, string byline, BookIdentifiers? identifiers = null)
        {
            // The title page carries no running header or footer.
            NewPage(running: false);
            // The title baseline sits at 55% of the page height from the bottom, a little above
            // centre.
            _y = height * 0.55;
            // Center moves the cursor down by one line of its own size, and each further gap below
            // is added on top of that.
            Center(Printable(title), bodySize * 2.1, headingFont);
            if (!string.IsNullOrWhiteSpace(subtitle))
            {
                _y -= LineAdvance * 1.4;
                Center(Printable(subtitle.Trim()), bodySize, italicFont);
            }

            _y -= LineAdvance * 2.2;
            Center(Printable(byline), bodySize, bodyFont);

            // The identifiers the work was deposited under – ebook and print – so
            // a retailer reading the pack sees the ISBNs it was assigned.
            if (identifiers is not null && identifiers.HasAny)
            {
                _y -= LineAdvance * 1.6;
                if (!string.IsNullOrWhiteSpace(identifiers.EbookIsbn))
                    Center(Printable("Ebook ISBN " + identifiers.EbookIsbn.Trim()), bodySize * 0.85, bodyFont);
                if (!string.IsNullOrWhiteSpace(identifiers.PrintIsbn))
                    Center(Printable("Print ISBN " + identifiers.PrintIsbn.Trim()), bodySize * 0.85, bodyFont);
            }

            if (watermark is not null)
            {
                // The pack notice is pinned three line advances above the bottom margin, wherever
                // the title block ended.
                _y = marginBottom + LineAdvance * 3;
                Center("Belretor pack", 9, italicFont);
                Center(Printable("Finished pack preview. Not Vellum-quality print. Belretor does not publish to KDP or IngramSpark."),
                    8, bodyFont);
            }
        }

        /// <summary>The author page, with their portrait where they supplied one.</summary>
        public void About(AuthorAbout about)
        {
            // Unlike the title page, this page gets running heads and a footer.
            NewPage();
            Center("About the author", bodySize * 1.45, headingFont);
            _y -= LineAdvance * 1.2;

            // The cursor moves below the portrait only when an image was actually drawn.
            DrawPortrait(about);

            Center(Printable(about.Name), bodySize, bodyFont);
            if (!string.IsNullOrWhiteSpace(about.Website))
            {
                _y -= LineAdvance * 0.4;
                Center(Printable(about.Website.Trim()), bodySize * 0.9, italicFont);
            }

            _y -= LineAdvance * 0.8;
            // The bio is set one paragraph at a time, left-aligned and unjustified, with a small
            // gap after each paragraph.
            foreach (var paragraph in StyledHtmlPack.SplitParagraphs(about.Bio))
            {
                Flow(paragraph, bodySize, justify: false, dropCap: false, indent: 0, align: "left");
                _y -= LineAdvance * 0.4;
            }
        }

        /// <summary>The closing page of a watermarked pack.</summary>
        public void Colophon()
        {
            // The notice is flowed in italic on a page of its own.
            NewPage();
            Flow("Finished pack preview. Not Vellum-quality print. Belretor does not publish to KDP or IngramSpark.",
                bodySize * 0.9, justify: false, dropCap: false, indent: 0, align: "left", italic: true);
        }

        /// <summary>Closes the last page.</summary>
        public void Finish()
        {
            // Closing the last page draws its footer. No further page is opened.
            EndPage();
        }

        private void DrawPortrait(AuthorAbout about)
        {
            // Nothing is drawn before the first page exists or when there is no portrait, and the
            // cursor is left unchanged.
            if (_page is null || !about.HasPortrait) return;
            var bytes = about.PortraitBytes;
            if (bytes is null || bytes.Length == 0) return;

            // A declared content type wins; otherwise the type is detected from the bytes.
            var type = about.PortraitContentType ?? CoverRules.DetectContentType(bytes);
            var (drawWidth, drawHeight) = PortraitBox(bytes, type);

            // The image is centred across the text block, with its top edge on the current cursor.
            var left = Left + (ContentWidth - drawWidth) / 2;
            var rect = new PdfRectangle(left, _y - drawHeight, left + drawWidth, _y);

            try
            {
                // Either the declared type or the byte signature selects JPEG or PNG. Other
                // formats, or a failure while adding the image, leave the page without a portrait,
                // and the name follows directly.
                if (type == "image/jpeg" || CoverRules.LooksJpeg(bytes))
                    _page.AddJpeg(bytes, rect);
                else if (type == "image/png" || CoverRules.LooksPng(bytes))
                    _page.AddPng(bytes, rect);
                else return;
            }
            catch (Exception)
            {
                return;
            }

            // Below the image the cursor drops by the image's height plus a gap.
            _y -= drawHeight + LineAdvance * 0.8;
        }

        /// <summary>The portrait's drawn size, shrunk to fit a modest box.</summary>
        private static (double Width, double Height) PortraitBox(byte[] bytes, string? type)
        {
            // The portrait must fit a box 120 points wide and 150 points tall.
            const double maxWidth = 120, maxHeight = 150;

            if (TryPixelSize(bytes, type, out var pixels) && pixels.Width > 0 && pixels.Height > 0)
            {
                // One scale factor keeps the aspect ratio. A 600 by 600 pixel image gives min(0.2,
                // 0.25) = 0.2, so it is drawn at 120 by 120. A 60 by 60 image is scaled up by 2 to
                // the same size.
                var factor = Math.Min(maxWidth / pixels.Width, maxHeight / pixels.Height);
                return (pixels.Width * factor, pixels.Height * factor);
            }
            // When the header cannot be read, the image is drawn in the full 120 by 150 box.
            return (maxWidth, maxHeight);
        }

        /// <summary>
        ///     Pixel dimensions from the image header, without decoding the image.
        ///     PDF sizes an image from its own header anyway, so this is only used
        ///     to fit the box.
        /// </summary>
        private static bool TryPixelSize(byte[] bytes, string? type, out (int Width, int Height) pixels)
        {
            pixels = default;

            // In a PNG, the 8-byte signature is followed by the IHDR chunk's length and type, so
            // the width sits at byte 16 and the height at byte 20, both big-endian.
            if (type == "image/png" || CoverRules.LooksPng(bytes))
            {
                // The IHDR chunk holds the width and height at a fixed offset.
                if (bytes.Length >= 24)
                {
                    pixels = (ReadBigEndian(bytes, 16), ReadBigEndian(bytes, 20));
                    // A width or height with the top bit set reads as negative and is rejected
                    // here.
                    return pixels.Width > 0 && pixels.Height > 0;
                }
            }
            if (type == "image/jpeg" || CoverRules.LooksJpeg(bytes))
            {
                // Walk the segments until the first start-of-frame marker.
                if (bytes.Length > 4)
                {
                    // The walk starts after the 2-byte start-of-image marker.
                    var offset = 2; // Past SOI.
                    // The loop keeps offset + 8 inside the buffer, so every field of a frame
                    // header it reads exists.
                    while (offset + 8 < bytes.Length)
                    {
                        // A byte that does not begin a marker ends the walk without a size.
                        if (bytes[offset] != 0xff) break;
                        var marker = bytes[offset + 1];
                        // The big-endian segment length counts its own two bytes but not the
                        // marker, so the next marker is at offset + 2 + length.
                        var length = (bytes[offset + 2] << 8) | bytes[offset + 3];

                        // SOF0 to SOF2 are the baseline, extended and progressive frames. After
                        // the marker and length come 1 precision byte, the height at +5 and the
                        // width at +7.
                        if (marker is >= 0xc0 and <= 0xc2) // SOF0..SOF2.
                        {
                            pixels = ((bytes[offset + 7] << 8) | bytes[offset + 8],
                                      (bytes[offset + 5] << 8) | bytes[offset + 6]);
                            return pixels.Width > 0 && pixels.Height > 0;
                        }
                        offset += 2 + length;
                    }
                }
            }
            // Neither format gave a size, so PortraitBox uses the whole box.
            return false;
        }

        /// <summary>
        /// Reads four bytes as one big-endian integer.
        /// </summary>
        private static int ReadBigEndian(byte[] bytes, int offset) =>
            (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];

        /// <summary>The table of contents, in reading order and without page numbers.</summary>
        public void Contents(IReadOnlyList<StyledChapter> chapters)
        {
            // The contents page gets running heads like the body pages.
            NewPage();
            Center("Contents", bodySize * 1.45, headingFont);
            _y -= LineAdvance * 1.5;
            foreach (var chapter in chapters)
            {
                // One line per chapter, set left-aligned without wrapping, so a long label can run
                // past the right margin.
                EnsureSpace(LineAdvance);
                // No page numbers – the pack is a flow, not a paginated proof.
                AddLine(Printable(ChapterHeading.PackLabel(chapter.Kind, chapter.Number, chapter.Title)),
                    bodySize, bodyFont, center: false);
            }
        }

        /// <summary>A chapter, from its opener to the last line of the last page.</summary>
        public void Chapter(StyledChapter chapter)
        {
            // Each chapter begins on a new page.
            var ownPage = BookStyleOpeners.OwnsPage(style.ChapterOpener);
            // An opener that takes its page to itself has no running header or footer on that
            // page.
            NewPage(running: !ownPage);
            DrawChapterOpener(chapter);

            // An opener that owns its page gets it to itself: whatever else the
            // chapter holds flows onto the next page.
            if (ownPage) NewPage();

            // The body is parsed the same way as in DrawChapterOpener, with a leading copy of the
            // title removed, so both see the same first block.
            var blocks = BookStyleBlocks.Classify(
                MarkdownToHtml.ToBlocks(
                    MarkdownToHtml.StripLeadingTitle(
                        chapter.BodyMarkdown ?? "", chapter.Title), style.SceneBreakGlyph),
                style.SpecialBlocks);

            // A subtitle-class first block has already been drawn by the opener and is skipped
            // here, so it does not appear twice.
            if (blocks.Count > 0 && BookStyleBlocks.IsSubtitle(blocks[0].CssClass))
                blocks = blocks.Skip(1).ToList();

            // firstAfterHeading allows the drop cap only on the chapter's first prose paragraph.
            // indentNext keeps the first paragraph, and the first after a scene break or
            // subheading, flush left.
            var firstAfterHeading = true;
            var indentNext = false;

            foreach (var block in blocks)
            {
                switch (block.Kind)
                {
                    // A scene break stops the next paragraph from being indented, but it leaves
                    // the drop-cap flag as it was.
                    case PackBlockKind.SceneBreak:
                        EnsureSpace(LineAdvance * 2);
                        Center(Printable(block.Text), bodySize, bodyFont);
                        _y -= LineAdvance * 0.4;
                        indentNext = false;
                        continue;

                    // After a subheading, no later paragraph in the chapter gets a drop cap.
                    case PackBlockKind.Heading:
                        EnsureSpace(LineAdvance * 2.2);
                        Flow(block.Text, bodySize * 1.2, justify: false, dropCap: false,
                            indent: 0, align: "left", heading: true);
                        _y -= LineAdvance * 0.35;
                        firstAfterHeading = false;
                        indentNext = false;
                        continue;

                    // The 12-point indent applies only to the first line of each item, since Flow
                    // indents only line zero.
                    case PackBlockKind.List:
                        foreach (var line in block.Items ?? [])
                            Flow("• " + line, bodySize, justify: false, dropCap: false, indent: 12, align: "left");
                        firstAfterHeading = false;
                        indentNext = true;
                        continue;
                }

                // A subtitle-class block later in the chapter is ruled and centred the same way,
                // and it leaves the indent and drop-cap state unchanged.
                if (BookStyleBlocks.IsSubtitle(block.CssClass))
                {
                    // One note under the chapter title, centred with a rule either
                    // side: the dedication, the epigraph, the motto.
                    DrawSubtitle(block.Text);
                    continue;
                }

                if (block.CssClass is "system-line" or "system-block")
                {
                    DrawSystem(block.Text);
                    indentNext = true;
                    continue;
                }

                // A message-block is drawn as a letter on a tinted plate; a plain quote is drawn
                // as an italic message.
                if (block.CssClass == "message-block" || block.Kind == PackBlockKind.Quote)
                {
                    DrawMessage(block.Text, letter: block.CssClass == "message-block");
                    firstAfterHeading = false;
                    indentNext = true;
                    continue;
                }

                // An explicit left, center or right alignment turns off justification, and
                // "justify" forces it on. Any other value follows the style.
                var blockAlign = ManuscriptMarkup.NormaliseAlign(block.Align);
                var blockJustify = blockAlign switch
                {
                    "left" or "center" or "right" => false,
                    "justify" => true,
                    _ => justify,
                };

                // A drop-cap paragraph is never also indented. After that, prose paragraphs take
                // the first-line indent.
                var dropped = style.DropCap && firstAfterHeading;
                var paragraphIndent = !dropped && indentNext ? _indent : 0;

                Flow(block.Text, bodySize, blockJustify, dropCap: dropped,
                    indent: paragraphIndent, align: blockAlign);
                firstAfterHeading = false;
                indentNext = true;
            }
        }

        /// <summary>
        ///     The chapter label and title, set lower down when the opener has the
        ///     page to itself, and the note under the title where there is one.
        /// </summary>
        private void DrawChapterOpener(StyledChapter chapter)
        {
            // Some kinds have their own opener label. Otherwise a numbered chapter is labelled
            // "Chapter N", falling back to SortOrder when Number is null, so SortOrder 3 gives
            // "Chapter 3".
            string? number = ChapterHeading.OpenerLabel(chapter.Kind, chapter.Number);

            if (number is null && style.ShowChapterNumber && chapter.Numbered)
                number = "Chapter " + (chapter.Number ?? chapter.SortOrder).ToString(CultureInfo.InvariantCulture);
            // The label prints when chapter numbers are shown. It also prints for kinds that
            // ChapterKinds does not number, so those keep their label even when numbers are
            // hidden.
            var printNumber = number is not null && (style.ShowChapterNumber || !ChapterKinds.PrintsNumber(chapter.Kind));
            // A title that already names the kind needs no separate label.
            var titleSuppliesLabel = ChapterHeading.TitleSuppliesKindLabel(chapter.Kind, chapter.Title);

            // An opener that owns its page starts at 48% of the page height and uses a larger
            // title.
            var chart = BookStyleOpeners.OwnsPage(style.ChapterOpener);
            if (chart) _y = height * 0.48;

            // The label is left out when the shown title already names the kind.
            if (printNumber && (!titleSuppliesLabel || !style.ShowChapterTitle))
            {
                Center(Printable(number!), bodySize * 0.85, headingFont);
                _y -= LineAdvance * 0.4;
            }
            if (style.ShowChapterTitle)
            {
                Center(Printable(chapter.Title), chart ? bodySize * 2 : bodySize * 1.45, headingFont);
                _y -= LineAdvance * 0.8;
            }

            // A chapter's first prose line may be written subtitle‑style; lift it
            // into the rule line.
            var leadBlocks = BookStyleBlocks.Classify(
                MarkdownToHtml.ToBlocks(
                    MarkdownToHtml.StripLeadingTitle(chapter.BodyMarkdown ?? "", chapter.Title), style.SceneBreakGlyph),
                style.SpecialBlocks);

            // A subtitle-class first block is drawn between rules under the title; the caller
            // skips that block afterwards.
            if (leadBlocks.Count > 0 && BookStyleBlocks.IsSubtitle(leadBlocks[0].CssClass))
                DrawSubtitle(leadBlocks[0].Text);
        }

        /// <summary>The note under a chapter title, ruled above and below.</summary>
        private void DrawSubtitle(string markdown)
        {
            // Markup is reduced to plain text, and an empty result draws nothing and leaves the
            // cursor unchanged.
            var text = Printable(Plain(markdown));
            if (string.IsNullOrWhiteSpace(text)) return;

            var size = bodySize * 0.95;
            EnsureSpace(LineAdvance * 2.4);
            // The rules span the text width plus 28 points, capped at 72% of the text block. With
            // a 300-point block, 150 points of text gives 178, and 250 points of text gives 216.
            var measure = Math.Min(ContentWidth * 0.72, Measure(text, size, italicFont) + 28);
            var left = Left + (ContentWidth - measure) / 2;

            // The top rule is 0.85 size above the baseline. After Center moves down by size ×
            // lineHeight, the lower rule is drawn 0.55 size above the new cursor. At a line height
            // of 1.4 it therefore sits 0.85 size below the text, mirroring the top rule.
            _page!.SetStrokeColor(118, 118, 118);
            _page.DrawLine(new PdfPoint(left, _y + size * 0.85), new PdfPoint(left + measure, _y + size * 0.85), 0.5);
            Center(text, size, italicFont);
            _page.DrawLine(new PdfPoint(left, _y + size * 0.55), new PdfPoint(left + measure, _y + size * 0.55), 0.5);
            _page.ResetColor();
            _y -= LineAdvance * 0.7;
        }

        /// <summary>A system announcement: rules above and below an upper-case plate.</summary>
        private void DrawSystem(string markdown)
        {
            // The plate is set in upper case from the plain text.
            var text = Printable(Plain(markdown)).ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(text)) return;

            var size = bodySize * 0.82;
            // The text is one run, wrapped to the text block less 16 points.
            var words = BreakLines(WordsFromInlines([new PackInline(text, false, false, true, false)],
                size, false), ContentWidth - 16, 0);

            // The plate height is lines × 1.35 size plus 14; three lines at 9 points give 36.45 +
            // 14 = 50.45 points.
            var height = words.Count * size * 1.35 + 14;
            EnsureSpace(height + LineAdvance);
            // The top rule sits just above the first baseline, and the foot rule sits the plate's
            // height below it.
            var rule = _y + size * 0.85;
            var foot = _y - height + size * 0.85;

            _page!.SetStrokeColor(34, 34, 34);
            _page.DrawLine(new PdfPoint(Left + 8, rule), new PdfPoint(Left + ContentWidth - 8, rule), 1.1);
            _page.DrawLine(new PdfPoint(Left + 8, foot), new PdfPoint(Left + ContentWidth - 8, foot), 1.1);
            _page.ResetColor();

            // The first line's baseline sits 8 points below the entry cursor.
            _y -= 8;
            foreach (var line in words)
            {
                PaintLine(line, Left + 12, ContentWidth - 24, size, false, "left");
                _y -= size * 1.35;
            }
            // The cursor is placed from the foot rule, not from where the line loop stopped.
            _y = foot - LineAdvance * 0.7;
        }

        /// <summary>A message set in italic; a letter in the monospaced face on a tinted plate.</summary>
        private void DrawMessage(string markdown, bool letter)
        {
            // A letter is set smaller and with a narrower inset than a message.
            var size = bodySize * (letter ? 0.9 : 0.95);
            var inset = letter ? 14.0 : 22.0;

            var lines = new List<List<Word>>();
            // Each source line is wrapped on its own. A blank line becomes an empty row, but only
            // once some text has come before it.
            foreach (var paragraph in markdown.Replace("\r\n", "\n").Split('\n'))
            {
                if (string.IsNullOrWhiteSpace(paragraph))
                {
                    if (lines.Count > 0) lines.Add([]);
                    continue;
                }
                var runs = MarkdownToHtml.ToInlines(paragraph);
                // Letter runs are forced into the code face, whose italic flag picks Courier
                // Oblique; message runs are all set in italic.
                if (letter) runs = runs.Select(run => run with { Code = true, Italic = run.Italic }).ToList();
                else runs = runs.Select(run => run with { Italic = true }).ToList();

                var wrapped = BreakLines(WordsFromInlines(runs, size, false), ContentWidth - inset * 2, 0);
                // A line that yields no words still keeps an empty row.
                if (wrapped.Count == 0) lines.Add([]);
                else lines.AddRange(wrapped);
            }

            while (lines.Count > 0 && lines[0].Count == 0) lines.RemoveAt(0);
            while (lines.Count > 0 && lines[^1].Count == 0) lines.RemoveAt(lines.Count - 1);
            // When nothing but blank rows remained, nothing is drawn and the cursor stays put.
            if (lines.Count == 0) return;

            var pad = letter ? 10.0 : 6.0;
            // Four rows at 9.9 points with a 10-point pad give 52.27 + 20 = 72.27 points.
            var height = lines.Count * size * 1.32 + pad * 2;
            EnsureSpace(height + LineAdvance * 0.9);
            // This is the plate's lower edge, since the rectangle is drawn upward from it. Its
            // upper edge ends 0.75 size above the current baseline.
            var top = _y - height + size * 0.75;

            if (letter)
            {
                _page!.SetStrokeColor(154, 154, 146);
                _page.SetTextAndFillColor(247, 247, 244);
                // The letter plate is filled with a pale tint and outlined in grey.
                _page.DrawRectangle(new PdfPoint(Left + 6, top), ContentWidth - 12, height, 0.6, fill: true);
                _page.ResetColor();
            }

            _y -= pad;
            // Empty rows draw nothing but still advance the cursor, which keeps blank lines inside
            // a letter.
            foreach (var line in lines)
            {
                if (line.Count > 0)
                    PaintLine(line, Left + inset, ContentWidth - inset * 2, size, false, "left");
                _y -= size * 1.32;
            }
            // The cursor is placed below the plate, whatever the row loop left.
            _y = top - LineAdvance * 0.65;
        }

        /// <summary>Flowed text at the resolved size, with an optional drop cap.</summary>
        private void Flow(string markdown, double size, bool justify, bool dropCap, double indent,
            string align, bool heading = false, bool italic = false)
        {
            // The italic and heading flags override the markup on every run.
            var inlines = MarkdownToHtml.ToInlines(markdown);
            if (italic) inlines = inlines.Select(run => run with { Italic = true }).ToList();
            if (heading) inlines = inlines.Select(run => run with { Bold = true }).ToList();

            var words = WordsFromInlines(inlines, size, heading);
            // Empty text draws nothing and adds no paragraph gap.
            if (words.Count == 0) return;

            // The drop cap's height is a multiple of the body size, so the number
            // of lines it spans is worked out rather than assumed to be two.
            var capHeight = size * _dropCapEm;
            var capWidth = 0.0;
            var wrapLines = 0;
            if (dropCap && TryTakeDropCap(words, size, out var cap))
            {
                // With 11-point text, a 3.1 em cap is 34.1 points tall. At a 15.4-point advance,
                // (34.1 − 11) / 15.4 = 1.5 rounds up to 2, plus 1, so the cap sits beside 3 lines;
                // it never sits beside fewer than 2.
                wrapLines = Math.Max(2, (int)Math.Ceiling((capHeight - size) / LineAdvance) + 1);
                capWidth = Measure(cap, capHeight, headingFont) + 5;
                // The lines beside the cap are reserved before it is drawn, so the cap is not left
                // alone at the foot of a page.
                EnsureSpace(LineAdvance * wrapLines);
                // The cap's baseline is set so its top is level with the first line's cap height;
                // a 34.1-point cap at 11 points sits 23.1 points below the first baseline.
                DrawText(cap, capHeight, new PdfPoint(Left, _y - capHeight + size), headingFont);
            }
            else
            {
                // When no letter can be taken, the paragraph is set without a cap or its inset.
                dropCap = false;
            }

            var lines = new List<List<Word>>();
            var current = new List<Word>();
            var lineIndex = 0;

            // A drop cap indents only the lines beside it.
            double LineLimit()
            {
                // Lines beside a drop cap are narrowed by its width, and the first line is
                // otherwise narrowed by the indent. The width is floored at 24 points, so a huge
                // inset still leaves room for a word.
                var inset = dropCap && lineIndex < wrapLines ? capWidth
                    : lineIndex == 0 ? indent
                    : 0;
                // Never narrower than 24 points.
                return Math.Max(24, ContentWidth - inset);
            }
            var currentWidth = 0.0;

            foreach (var word in words)
            {
                // The gap is the body face's space width, whatever faces the words use.
                var gap = current.Count == 0 ? 0 : SpaceWidth(size, bodyFont);
                // A line breaks when the next word would overflow it. A single word wider than the
                // line still gets a line of its own.
                if (current.Count > 0 && currentWidth + gap + word.Width > LineLimit())
                {
                    lines.Add(current);
                    current = [word];
                    lineIndex++;
                    currentWidth = word.Width;
                    continue;
                }
                currentWidth += gap + word.Width;
                current.Add(word);
            }
            if (current.Count > 0) lines.Add(current);

            for (var i = 0; i < lines.Count; i++)
            {
                EnsureSpace(LineAdvance);
                // The inset is worked out the same way as in LineLimit, so lines are painted at
                // the width they were wrapped to.
                var inset = dropCap && i < wrapLines ? capWidth
                    : i == 0 ? indent
                    : 0;
                var last = i == lines.Count - 1;
                // A centred or right-aligned paragraph never justifies.
                var justifyLine = justify && align is not "center" and not "right" and not "left" && !last;

                PaintLine(lines[i], Left + inset, ContentWidth - inset, size, justifyLine, align);
                // Headings advance by their own size rather than the body advance.
                _y -= heading ? size * lineHeight : LineAdvance;
            }

            // A small gap separates paragraphs only when the style has no first-line indent to
            // mark them.
            if (!heading && _indent <= 0)
                _y -= LineAdvance * 0.15;
        }

        /// <summary>
        /// Paints one line of words with its left edge at x and its baseline at the cursor. The
        /// cursor is not moved; callers advance it.
        /// </summary>
        private void PaintLine(IReadOnlyList<Word> words, double x, double lineWidth, double size,
            bool justify, string align)
        {
            if (_page is null || words.Count == 0) return;
            var total = words.Sum(word => word.Width);

            // Centre and right offsets are floored at zero, so an overfull line starts at x and
            // runs to the right.
            if (align == "center") x += Math.Max(0, (lineWidth - total) / 2);
            else if (align == "right") x += Math.Max(0, lineWidth - total);

            // When justifying, the leftover width is shared evenly between the gaps, with at least
            // 1.2 points per gap. Four words totalling 270 points on a 300-point line get 10-point
            // gaps.
            var space = SpaceWidth(size, bodyFont);
            if (justify && words.Count > 1)
                space = Math.Max(1.2, (lineWidth - total) / (words.Count - 1));

            foreach (var word in words)
            {
                var wordAt = x;
                foreach (var run in word.Runs)
                {
                    // Each run of a word is set in its own face, one after another on the same
                    // baseline.
                    DrawText(run.Text, size, new PdfPoint(wordAt, _y), run.Font);
                    if (run.Underline)
                    {
                        // An underline is a thin rule 1.2 points below the baseline, as wide as
                        // the run.
                        _page.SetStrokeColor(40, 40, 40);
                        _page.DrawLine(new PdfPoint(wordAt, _y - 1.2), new PdfPoint(wordAt + run.Width, _y - 1.2), 0.4);
                        _page.ResetColor();
                    }
                    wordAt += run.Width;
                }
                x += word.Width + space;
            }
        }

        /// <summary>Splits inline runs into words, each measured at the given size.</summary>
        private List<Word> WordsFromInlines(IReadOnlyList<PackInline> inlines, double size, bool heading)
        {
            var words = new List<Word>();
            var runs = new List<GlyphRun>();

            void CloseWord()
            {
                if (runs.Count > 0)
                {
                    words.Add(new Word(runs));
                    runs = [];
                }
            }

            foreach (var inline in inlines)
            {
                // Printable keeps the length, so a line break becomes a space and splits words.
                var text = Printable(inline.Text);
                if (text.Length == 0) continue;

                var face = Face(inline, heading);
                // Splitting on single spaces yields empty pieces for repeated spaces; these add no
                // run.
                var pieces = text.Split(' ');
                // A word closes only at a space, so "**bold**ed" gives one word made of a bold run
                // and a plain run.
                for (var i = 0; i < pieces.Length; i++)
                {
                    if (pieces[i].Length > 0)
                        runs.Add(new GlyphRun(pieces[i], face, Measure(pieces[i], size, face), inline.Underline));
                    if (i < pieces.Length - 1) CloseWord();
                }
            }
            // Whatever follows the last space becomes the final word.
            CloseWord();
            return words;
        }

        /// <summary>Wraps words to a width, the first line narrowed by an inset.</summary>
        private static List<List<Word>> BreakLines(IReadOnlyList<Word> words, double limit, double firstInset)
        {
            var lines = new List<List<Word>>();
            var current = new List<Word>();
            var used = 0.0;
            var first = true;

            foreach (var word in words)
            {
                // Only the first line is narrowed by firstInset, and never below 24 points.
                var allowed = first ? Math.Max(24, limit - firstInset) : limit;
                // A fixed 3-point gap between words is assumed while wrapping.
                var gap = current.Count == 0 ? 0.0 : 3.0;
                if (current.Count > 0 && used + gap + word.Width > allowed)
                {
                    lines.Add(current);
                    current = [word];
                    used = word.Width;
                    first = false;
                    continue;
                }
                used += gap + word.Width;
                current.Add(word);
            }
            if (current.Count > 0) lines.Add(current);
            return lines;
        }

        /// <summary>The first letter of the first word, for a drop cap; opening quote marks before it are dropped.</summary>
        private bool TryTakeDropCap(List<Word> words, double size, out string cap)
        {
            cap = "";
            // The first letter found in reading order becomes the cap.
            for (var i = 0; i < words.Count; i++)
            {
                var word = words[i];
                for (var run = 0; run < word.Runs.Count; run++)
                {
                    var piece = word.Runs[run];
                    var letter = -1;
                    for (var c = 0; c < piece.Text.Length; c++)
                    {
                        if (char.IsLetter(piece.Text[c]))
                        {
                            letter = c;
                            break;
                        }
                        // Spaces and opening quotes before the letter are skipped. Any other
                        // character first, such as a digit or a dash, means there is no drop cap.
                        if (!char.IsWhiteSpace(piece.Text[c]) && piece.Text[c]
                            is not ('"' or '\'' or '“' or '‘' or '«'))
                            return false;
                    }
                    if (letter < 0) continue;

                    cap = piece.Text[letter].ToString();
                    // The cap letter and everything before it in its run are removed, and the rest
                    // is re-measured. For "“Run", the cap is "R" and the run becomes "un".
                    var rest = piece.Text[(letter + 1)..];
                    var runs = new List<GlyphRun>(word.Runs);
                    // A one-letter run disappears, and a word left with no runs is removed, so "I"
                    // as the opening word becomes just the cap.
                    if (rest.Length == 0) runs.RemoveAt(run);
                    else runs[run] = piece with { Text = rest, Width = Measure(rest, size, piece.Font) };

                    if (runs.Count == 0) words.RemoveAt(i);
                    else words[i] = new Word(runs);

                    return cap.Length > 0;
                }
            }
            return false;
        }

        /// <summary>
        /// The code flag wins over everything. In a heading, every non-code run uses the heading
        /// face, whatever its bold or italic flags.
        /// </summary>
        private PdfFace Face(PackInline inline, bool heading)
        {
            if (inline.Code) return inline.Italic ? monoItalicFont : monoFont;
            if (heading) return headingFont;
            if (inline.Bold && inline.Italic) return boldItalicFont;
            if (inline.Bold) return boldFont;
            if (inline.Italic) return italicFont;
            return bodyFont;
        }

        /// <summary>
        /// Joins the text of every inline run, dropping formatting.
        /// </summary>
        private static string Plain(string markdown) =>
            string.Concat(MarkdownToHtml.ToInlines(markdown).Select(run => run.Text)).Trim();

        /// <summary>
        /// A space is at least 2 points wide.
        /// </summary>
        private double SpaceWidth(double size, PdfFace font) =>
            Math.Max(2, Measure(" ", size, font));

        /// <summary>
        /// The face checks the text before it is drawn, so an unsupported character stops the
        /// export instead of showing a missing glyph.
        /// </summary>
        private void DrawText(string text, double size, PdfPoint point, PdfFace font)
        {
            font.Validate(text);
            _page!.AddText(text, size, point, font.Added);
        }
        /// <summary>
        /// Returns 0 when there is no page yet or the text is empty. When PdfPig returns no
        /// letters, it assumes half an em per character. Otherwise the width runs from the first
        /// glyph's start to the last glyph's end.
        /// </summary>
        private double Measure(string text, double size, PdfFace font)
        {
            if (_page is null || string.IsNullOrEmpty(text)) return 0;
            font.Validate(text);
            var letters = _page.MeasureText(text, size, new PdfPoint(0, 0), font.Added);
            if (letters.Count == 0) return text.Length * size * 0.5;
            return letters[^1].EndBaseLine.X - letters[0].StartBaseLine.X;
        }

        /// <summary>
        /// Closes the current page, with its footer if it had running heads, then opens a page that
        /// moves the cursor to the top margin.
        /// </summary>
        private void NewPage(bool running = true)
        {
            EndPage();
            _page = builder.AddPage(width, height);
            // Every page is counted, the title page included, and the "page" running mark shows
            // this count.
            _pageNumber++;
            _running = running;

            var paper = BookStylePaper.Rgb(style.PaperStock);
            // A tinted paper stock is painted as a full-page rectangle before any text; white
            // paper is left unpainted.
            if (paper != (255, 255, 255))
            {
                _page.SetTextAndFillColor(paper.Red, paper.Green, paper.Blue);
                _page.DrawRectangle(new PdfPoint(0, 0), width, height, 0, fill: true);
                _page.ResetColor();
            }

            _y = height - marginTop;
            if (watermark is not null)
            {
                // The watermark line is centred at the top margin in grey and is followed by the
                // running header, if the page has one.
                _page.SetTextAndFillColor(90, 90, 90);
                Center(Printable(watermark.Line), 8, italicFont);
                _page.ResetColor();
                _y -= 6;
            }
            if (running) DrawRunning(style.RunningHeader, footer: false);
        }

        private void EndPage()
        {
            if (_page is null) return;
            // Only pages opened with running heads get a footer.
            if (_running) DrawRunning(style.RunningFooter, footer: true);
        }

        /// <summary>
        /// Unrecognised kinds, and a blank result, draw nothing.
        /// </summary>
        private void DrawRunning(string kind, bool footer)
        {
            if (_page is null) return;
            var text = kind switch
            {
                "title" => bookTitle,
                "author" => author,
                "title_author" => bookTitle + " · " + author,
                "page" => _pageNumber.ToString(CultureInfo.InvariantCulture),
                _ => "",
            };
            if (string.IsNullOrWhiteSpace(text)) return;

            text = Printable(text);
            // Titles and names are set in capitals, while page numbers are left as they are.
            if (kind != "page") text = text.ToUpperInvariant();
            var saved = _y;
            // Footers are centred 12 points below the bottom margin, and the cursor is restored
            // afterwards. Headers are drawn at the current cursor.
            _y = footer ? marginBottom - 12 : _y;
            Center(text, footer ? 9 : 8, headingFont);

            if (!footer)
            {
                // The header rule is drawn 2 points above the cursor left by Center, and body text
                // then starts 24 points below where the header began.
                _page.SetStrokeColor(210, 200, 184);
                _page.DrawLine(new PdfPoint(Left, _y + 2), new PdfPoint(Left + ContentWidth, _y + 2), 0.35);
                _page.ResetColor();
                _y = saved - 24;
            }
            else _y = saved;
        }

        private void EnsureSpace(double needed)
        {
            // A new page starts when the needed height would reach within 16 points of the bottom
            // margin. With a 54-point margin, needing 15.4 points at a cursor of 80 gives 64.6,
            // which is below 70, so a page break occurs.
            if (_y - needed < marginBottom + 16) NewPage();
        }

        private void Center(string text, double size, PdfFace font)
        {
            if (_page is null || string.IsNullOrWhiteSpace(text)) return;
            var measured = Measure(text, size, font);
            // A text wider than the block starts at the left edge instead of a negative offset.
            var x = Left + Math.Max(0, (ContentWidth - measured) / 2);
            DrawText(text, size, new PdfPoint(x, _y), font);
            _y -= size * lineHeight;
        }

        /// <summary>
        /// Sets one unwrapped line, breaking to a new page first when it would not fit.
        /// </summary>
        private void AddLine(string text, double size, PdfFace font, bool center)
        {
            EnsureSpace(size * lineHeight);
            if (center) Center(text, size, font);
            else
            {
                DrawText(text, size, new PdfPoint(Left, _y), font);
                _y -= size * lineHeight;
            }
        }

        /// <summary>
        ///     One measured run of text in one face. A word is built from one run
        ///     per change of face, set side by side on the same baseline.
        /// </summary>
        private sealed record GlyphRun(string Text, PdfFace Font, double Width, bool Underline);

        /// <summary>
        /// A word's width is the sum of its runs and excludes the space that follows it.
        /// </summary>
        private sealed class Word(List<GlyphRun> runs)
        {
            public List<GlyphRun> Runs { get; } = runs;
            public double Width { get; } = runs.Sum(run => run.Width);
        }
    }
}
