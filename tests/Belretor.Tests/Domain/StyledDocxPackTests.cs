/*
 * Builds DOCX files from a book style and chapter markdown, then opens them with OpenXml to check
 * body text, default run font and size, page size, first-line indents, and which front matter is
 * used. Build wraps the bytes in a read-only WordprocessingDocument that each test disposes.
 */
using Belretor.Domain;
using Belretor.Domain.Entities;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

namespace Belretor.Tests.Domain;

public class StyledDocxPackTests
{
    [Fact]
    public void A_docx_holds_the_chapter_text_in_the_books_font_size_and_page()
    {
        var style = Style() with { BodyFont = "garamond", BodySizePt = 12, PageSize = "6x9" };

        using var docx = Build(style, "Mara left at dawn.\n\nThe salt is gone.");

        var main = docx.MainDocumentPart!;
        Assert.Contains("The salt is gone.", main.Document!.Body!.InnerText);
        var defaults = main.StyleDefinitionsPart!.Styles!.DocDefaults!.RunPropertiesDefault!.RunPropertiesBaseStyle!;
        Assert.Equal("Garamond", defaults.RunFonts!.Ascii!.Value);
        // Word stores font sizes in half-points, so 12pt is written as "24".
        Assert.Equal("24", defaults.FontSize!.Val!.Value);
        // Page sizes are in twentieths of a point, 1440 to the inch, so a 6x9 page is 6 × 1440 =
        // 8640 wide.
        Assert.Equal(6u * 1440, main.Document.Body.GetFirstChild<SectionProperties>()!.GetFirstChild<PageSize>()!.Width!.Value);
    }

    [Fact]
    public void The_first_line_indent_follows_prose_but_not_a_scene_break()
    {
        var style = Style() with
        {
            BodySizePt = 12,
            Elements = BookStyleElements.Serialise(new Dictionary<string, BookStyleType> { ["body"] = new() { FirstLineIndentEm = 1.5m } }),
        };

        // "* * *" is a scene break: the paragraph after it restarts the indent pattern.
        using var docx = Build(style, "One.\n\nTwo.\n\n* * *\n\nThree.");

        var paragraphs = docx.MainDocumentPart!.Document!.Body!.Elements<Paragraph>()
            .Where(p => p.InnerText is "One." or "Two." or "Three.")
            .Select(p => p.ParagraphProperties!.ParagraphStyleId!.Val!.Value);
        // The first paragraph of the chapter and the first after the break get FirstParagraph,
        // with no indent; only "Two." gets Normal.
        Assert.Equal(["FirstParagraph", "Normal", "FirstParagraph"], paragraphs);
        var normal = docx.MainDocumentPart.StyleDefinitionsPart!.Styles!.Elements<Style>().Single(s => s.StyleId == "Normal");
        // 1.5em at 12pt is 18pt, and 18 × 20 = 360 twentieths of a point.
        Assert.Equal("360", normal.StyleParagraphProperties!.Indentation!.FirstLine!.Value);
    }

    [Theory]
    [InlineData("", "For Ann.")]
    [InlineData("For the printers.", "For the printers.")]
    public void Matter_for_PDF_and_DOCX_stands_in_place_of_the_shared_matter(string printFront, string expected)
    {
        var docx = StyledDocxPack.Build(new PublicationContent
        {
            Style = Style(), Title = "Salt", Chapters = [new(1, "The Road", "Mara left.", 1)],
            FrontMatterMarkdown = "For Ann.", PrintFrontMatterMarkdown = printFront,
        });

        using var document = WordprocessingDocument.Open(new MemoryStream(docx), false);
        var text = document.MainDocumentPart!.Document!.Body!.InnerText;
        Assert.Contains(expected, text);
        // "For " appears exactly once, so non-empty print front matter replaces the shared front
        // matter rather than being added to it, and empty print matter falls back to the shared
        // one.
        Assert.Equal(1, text.Split("For ").Length - 1);
    }

    /// <summary>
    /// The stream is opened read-only; the returned document is owned and disposed by the caller.
    /// </summary>
    private static WordprocessingDocument Build(BookStyle style, string body) =>
        WordprocessingDocument.Open(new MemoryStream(StyledDocxPack.Build(new PublicationContent
        {
            Style = style, Title = "Salt and Iron", AuthorName = "Ann Writer", Chapters = [new(1, "The Road", body, 1)],
        })), false);

    private static BookStyle Style() => BookStyleRules.Default(Guid.NewGuid(), DateTimeOffset.UnixEpoch);
}
