/*
 * Writes a styled publication as a Word package held in memory. Build sets the package properties,
 * adds a styles part from Styles and a mirror-margin settings part, then fills the body in reading
 * order: title, subtitle, byline, an optional contents list, front matter, chapters, back matter,
 * and last the section properties for page size and margins. Blocks and Heading decide which style
 * id each paragraph takes. Paragraph turns markdown inline text into runs. Styles and Define
 * create those ids, so any id passed to Paragraph must also be defined there. Font sizes are
 * written in half-points and lengths in twips.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// <summary>
/// Styled publication as DOCX: the same chapters, matter and style as the EPUB and the print HTML, carried as
/// Word styles (body and heading fonts, size, leading, alignment, first-line indent, page size and margins).
/// </summary>
public static class StyledDocxPack
{
    public static byte[] Build(PublicationContent content)
    {
        var style = content.Style;
        var title = string.IsNullOrWhiteSpace(content.Title) ? "Untitled" : content.Title.Trim();
        var author = string.IsNullOrWhiteSpace(content.AuthorName) ? "Author" : content.AuthorName.Trim();
        using var buffer = new MemoryStream();
        // The package is saved to the buffer when this using block disposes the document, which is
        // why ToArray is called only after the block closes.
        using (var document = WordprocessingDocument.Create(buffer, WordprocessingDocumentType.Document))
        {
            document.PackageProperties.Title = title;
            document.PackageProperties.Creator = author;
            document.PackageProperties.Language = content.Language;
            var main = document.AddMainDocumentPart();
            main.AddNewPart<StyleDefinitionsPart>().Styles = Styles(style, content.Language);
            // With mirror margins, the inside and outside margins swap on facing pages, so Left
            // below takes the inside margin and Right the outside margin.
            main.AddNewPart<DocumentSettingsPart>().Settings = new Settings(new MirrorMargins());

            var body = new Body(Paragraph("Title", title));
            if (!string.IsNullOrWhiteSpace(content.Subtitle)) body.Append(Paragraph("Subtitle", content.Subtitle.Trim()));
            body.Append(Paragraph("Byline", author));
            var (front, back) = PrintMatter(content);
            // A set PrintIncludeContents overrides IncludeContents. The list is plain TOC1
            // paragraphs of chapter labels with no page numbers, and it is skipped when there are
            // no chapters.
            if ((content.PrintIncludeContents ?? content.IncludeContents) && content.Chapters.Count > 0)
            {
                body.Append(Paragraph("Heading1", "Contents"));
                foreach (var chapter in content.Chapters)
                    body.Append(Paragraph("TOC1", ChapterHeading.PackLabel(chapter.Kind, chapter.Number, chapter.Title)));
            }
            Matter(body, style, front);
            foreach (var chapter in content.Chapters)
            {
                // The Heading1 style carries a page break before, so each chapter opens on a new
                // page.
                body.Append(Paragraph("Heading1", Heading(style, chapter)));
                Blocks(body, style, MarkdownToHtml.StripLeadingTitle(chapter.BodyMarkdown ?? "", chapter.Title));
            }
            Matter(body, style, back);

            // Inches become twips: a 6 × 9 in page gives 8640 × 12960.
            var (width, height) = BookStylePageSizes.Inches(style.PageSize);
            body.Append(new SectionProperties(
                new PageSize { Width = (uint)Twips(width), Height = (uint)Twips(height) },
                new PageMargin
                {
                    Top = Twips(style.MarginTopIn), Bottom = Twips(style.MarginBottomIn),
                    Left = (uint)Twips(style.MarginInsideIn), Right = (uint)Twips(style.MarginOutsideIn),
                    Header = 360, Footer = 360, Gutter = 0,
                }));
            main.Document = new Document(body);
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// The front and back matter of the PDF and the DOCX: with ExportWindow's "Use different matter for PDF and DOCX",
    /// the print matter stands in place of the shared one.
    /// </summary>
    public static (string Front, string Back) PrintMatter(PublicationContent content) =>
        string.IsNullOrWhiteSpace(content.PrintFrontMatterMarkdown + content.PrintBackMatterMarkdown)
            ? (content.FrontMatterMarkdown, content.BackMatterMarkdown)
            : (content.PrintFrontMatterMarkdown, content.PrintBackMatterMarkdown);

    /// <summary>The chapter opener as the print pack sets it: its label ("Chapter 3", "Prologue") and its title.</summary>
    private static string Heading(BookStyle style, StyledChapter chapter)
    {
        var label = ChapterHeading.OpenerLabel(chapter.Kind, chapter.Number);
        // When OpenerLabel gives nothing, a numbered chapter shown with numbers gets "Chapter N".
        // N is the chapter's Number, or its SortOrder when Number is null.
        if (label is null && style.ShowChapterNumber && chapter.Numbered)
            label = "Chapter " + (chapter.Number ?? chapter.SortOrder).ToString(CultureInfo.InvariantCulture);
        // The label prints if the style shows numbers or the kind prints no number anyway. It is
        // dropped when titles are shown and the title already supplies the kind label.
        var printLabel = label is not null && (style.ShowChapterNumber || !ChapterKinds.PrintsNumber(chapter.Kind))
            && (!ChapterHeading.TitleSuppliesKindLabel(chapter.Kind, chapter.Title) || !style.ShowChapterTitle);
        // With both label and title shown this gives, for example, "Chapter 3 – The Road".
        // Otherwise the heading is the label alone or the title alone.
        if (printLabel && style.ShowChapterTitle) return label + " – " + chapter.Title;
        return printLabel ? label! : chapter.Title;
    }

    /// <summary>Front or back matter: its own page, then its blocks.</summary>
    private static void Matter(Body body, BookStyle style, string markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown)) return;
        // Non-empty matter starts with a paragraph holding a page break, so it begins on a fresh
        // page.
        body.Append(new Paragraph(new Run(new Break { Type = BreakValues.Page })));
        Blocks(body, style, markdown);
    }

    /// <summary>Markdown blocks as paragraphs; the first-line indent follows prose only, never a heading or a break.</summary>
    private static void Blocks(Body body, BookStyle style, string markdown)
    {
        // Starts true so that the first prose paragraph, and any that follows a heading or scene
        // break, takes FirstParagraph. That style sets no first-line indent, while Normal carries
        // the indent.
        var opening = true;
        foreach (var block in MarkdownToHtml.ToBlocks(markdown, style.SceneBreakGlyph))
        {
            switch (block.Kind)
            {
                case PackBlockKind.SceneBreak:
                    body.Append(Paragraph("SceneBreak", block.Text));
                    opening = true;
                    continue;
                case PackBlockKind.Heading:
                    body.Append(Paragraph("Heading2", block.Text));
                    opening = true;
                    continue;
                case PackBlockKind.List:
                    // Each list item becomes its own paragraph with a typed bullet rather than
                    // Word numbering. A null Items list adds nothing.
                    foreach (var item in block.Items ?? [])
                        body.Append(Paragraph("ListParagraph", "• " + item));
                    opening = false;
                    continue;
                case PackBlockKind.Quote:
                    body.Append(Paragraph("Quote", block.Text));
                    opening = false;
                    continue;
            }
            var paragraph = Paragraph(opening ? "FirstParagraph" : "Normal", block.Text);
            // A block's own alignment overrides the style's justification. An unknown or missing
            // value gives null, which leaves the style's alignment in force.
            var align = ManuscriptMarkup.NormaliseAlign(block.Align) switch
            {
                "center" => JustificationValues.Center,
                "right" => JustificationValues.Right,
                "justify" => JustificationValues.Both,
                "left" => JustificationValues.Left,
                _ => (JustificationValues?)null,
            };
            // ParagraphProperties is never null here because Paragraph always creates it.
            if (align is { } value) paragraph.ParagraphProperties!.Append(new Justification { Val = value });
            body.Append(paragraph);
            opening = false;
        }
    }

    /// <summary>One styled paragraph of markdown inline text: bold, italic, underline and code runs kept.</summary>
    private static Paragraph Paragraph(string styleId, string markdown)
    {
        var paragraph = new Paragraph(new ParagraphProperties(new ParagraphStyleId { Val = styleId }));
        foreach (var inline in MarkdownToHtml.ToInlines(markdown))
        {
            var run = new Run();
            var properties = new RunProperties();
            // Code runs change only the Ascii and HighAnsi fonts.
            if (inline.Code) properties.Append(new RunFonts { Ascii = "Courier New", HighAnsi = "Courier New" });
            if (inline.Bold) properties.Append(new Bold());
            if (inline.Italic) properties.Append(new Italic());
            if (inline.Underline) properties.Append(new Underline { Val = UnderlineValues.Single });
            // Run properties are attached only when at least one format applies.
            if (properties.HasChildren) run.Append(properties);
            // Newlines inside an inline become line breaks within the same run. Preserve keeps
            // leading and trailing spaces that Word would otherwise collapse.
            var lines = inline.Text.Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                if (i > 0) run.Append(new Break());
                run.Append(new Text(lines[i]) { Space = SpaceProcessingModeValues.Preserve });
            }
            paragraph.Append(run);
        }
        return paragraph;
    }

    private static Styles Styles(BookStyle style, string language)
    {
        // The Body element's settings override the book-level size, font and line height.
        var body = BookStyleElements.Resolve(style, BookStyleRoles.Body);
        var size = body.SizePt ?? style.BodySizePt;
        var heading = BookStyleFonts.Label(BookStyleElements.Resolve(style, BookStyleRoles.ChapterTitle).Font ?? style.HeadingFont);
        // The indent in twips is em × size × 20, so 1.5 em at 11 pt gives 330. Zero or no indent
        // leaves paragraphs unindented and spaced apart instead.
        var indent = body.FirstLineIndentEm is { } em && em > 0 ? (int)(em * size * 20) : 0;
        var normal = new StyleParagraphProperties(
            new SpacingBetweenLines
            {
                Before = "0", After = indent > 0 ? "0" : ((int)(.85m * size * 20)).ToString(CultureInfo.InvariantCulture),
                Line = ((int)((body.LineHeight ?? style.LineHeight) * 240)).ToString(CultureInfo.InvariantCulture),
                LineRule = LineSpacingRuleValues.Auto,
            },
            new Indentation { FirstLine = indent.ToString(CultureInfo.InvariantCulture) },
            new Justification
            {
                Val = style.Alignment == BookStyleAlignments.Justified ? JustificationValues.Both : JustificationValues.Left,
            });
        return new Styles(
            new DocDefaults(new RunPropertiesDefault(new RunPropertiesBaseStyle(
                Fonts(BookStyleFonts.Label(body.Font ?? style.BodyFont)),
                new FontSize { Val = HalfPoints(size) },
                new FontSizeComplexScript { Val = HalfPoints(size) },
                new Languages { Val = language }))),
            new Style(new StyleName { Val = "Normal" }, new PrimaryStyle(), normal)
                { Type = StyleValues.Paragraph, StyleId = "Normal", Default = true },
            Define("FirstParagraph", "First Paragraph", 0, false),
            Define("Title", "Title", size * 2.1m, true, font: heading, before: 2880, after: 240),
            Define("Subtitle", "Subtitle", size, true, italic: true, after: 240),
            Define("Byline", "Byline", size, true, before: 480),
            Define("Heading1", "heading 1", size * 1.45m, true, font: heading, before: 1440, after: 480, outline: 0, newPage: true),
            Define("Heading2", "heading 2", size * 1.2m, false, font: heading, bold: true, before: 240, after: 120, outline: 1),
            Define("SceneBreak", "Scene Break", size, true, before: 240, after: 240),
            Define("Quote", "Quote", size, false, italic: true, side: 720),
            Define("ListParagraph", "List Paragraph", size, false, side: 360),
            Define("TOC1", "toc 1", size, false));
    }

    private static Style Define(string id, string name, decimal size, bool center, string? font = null, bool bold = false,
        bool italic = false, int before = 0, int after = 0, int side = 0, int? outline = null, bool newPage = false)
    {
        // Every style is based on Normal. Styles given an outline level also get keep-with-next,
        // so a heading stays with the paragraph after it.
        var paragraph = new StyleParagraphProperties();
        if (outline is not null) paragraph.Append(new KeepNext());
        if (newPage) paragraph.Append(new PageBreakBefore());
        if (before > 0 || after > 0)
            paragraph.Append(new SpacingBetweenLines
            {
                Before = before.ToString(CultureInfo.InvariantCulture), After = after.ToString(CultureInfo.InvariantCulture),
            });
        // Indentation is always written, so each defined style sets its own side indent and zero
        // first-line indent instead of Normal's.
        paragraph.Append(new Indentation
        {
            Left = side.ToString(CultureInfo.InvariantCulture), Right = side.ToString(CultureInfo.InvariantCulture), FirstLine = "0",
        });
        if (size > 0) paragraph.Append(new Justification { Val = center ? JustificationValues.Center : JustificationValues.Left });
        if (outline is { } level) paragraph.Append(new OutlineLevel { Val = level });
        var run = new StyleRunProperties();
        if (font is not null) run.Append(Fonts(font));
        if (bold) run.Append(new Bold());
        if (italic) run.Append(new Italic());
        if (size > 0) run.Append(new FontSize { Val = HalfPoints(size) });
        return new Style(new StyleName { Val = name }, new BasedOn { Val = "Normal" }, new PrimaryStyle(), paragraph, run)
            { Type = StyleValues.Paragraph, StyleId = id };
    }

    private static RunFonts Fonts(string family) =>
        new() { Ascii = family, HighAnsi = family, ComplexScript = family, EastAsia = family };

    /// <summary>
    /// Points times two, rounded with decimal's default banker's rounding: 11.5 gives 23, and 10.25
    /// gives 20.
    /// </summary>
    private static string HalfPoints(decimal points) => ((int)Math.Round(points * 2)).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// There are 1440 twips to the inch: 0.75 in gives 1080.
    /// </summary>
    private static int Twips(decimal inches) => (int)Math.Round(inches * 1440);
}
