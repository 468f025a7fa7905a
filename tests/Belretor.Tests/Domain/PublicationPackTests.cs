/*
 * Round-trip tests for the publication outputs: reading a reference EPUB built by BookFiles,
 * building a styled EPUB and importing it back, building print HTML and a watermarked PDF, and
 * packing both into an export archive. Chapters is a shared two-chapter book whose first chapter
 * holds a blockquote. Style() supplies the default book style that every test starts from.
 */
using Belretor.Domain;
using Belretor.Domain.Entities;
using Xunit;

namespace Belretor.Tests.Domain;

public class PublicationPackTests
{
    private const string Css = """
        @font-face{font-family:"Story Serif";src:url("../fonts/Story.ttf")}
        body{font-family:"Story Serif",serif;font-size:12pt;line-height:1.5}
        h1.chapter-heading{text-align:center}
        """;

    private static readonly StyledChapter[] Chapters =
    [
        new(1, "The Road", "Mara left at dawn.\n\n> The salt is gone. Come home.\n\nShe read it twice.", 1),
        new(2, "The River", "The water was high.", 2),
    ];

    [Fact]
    public void An_epub_reference_keeps_the_books_style_headings_and_fonts()
    {
        var reference = PublicationReferenceImport.ReadEpub(
            BookFiles.Epub("Salt and Iron", Css, ("The Road", "Mara left at dawn."), ("The River", "The water was high.")), "salt.epub");

        Assert.Equal("Ann Writer", reference.AuthorName);
        Assert.Equal(["The Road", "The River"], reference.Headings.Select(h => h.Title));
        Assert.Equal([1, 2], reference.Headings.Select(h => h.Number));
        // Fonts are keyed by file name alone ("Story.ttf"), not by the relative URL.
        Assert.Equal("Story Serif", reference.FontFamilies["Story.ttf"]);
        Assert.Contains("font-size:12pt", reference.EbookCss);
        Assert.DoesNotContain("@font-face", reference.EbookCss);
        // The 12pt body size in the reference CSS becomes the body size in the imported plan's
        // style.
        Assert.Equal(12m, reference.Plan.Style!.BodySizePt);
        Assert.Equal(["The Road", "The River"], reference.Plan.Chapters.Select(c => c.Title));
    }

    [Fact]
    public void A_styled_epub_builds_from_a_small_book_and_imports_back()
    {
        var epub = StyledEpubPack.Build(Style(), "Salt and Iron", null, "Ann Writer", Chapters);

        var entries = StyledEpubPack.ReadEntries(epub);
        Assert.Equal(StyledEpubPack.MimeType, entries["mimetype"]);
        Assert.Contains(StyledEpubPack.StylesheetPath, entries.Keys);
        // The general manuscript import reads the built EPUB back, so the title and chapter text
        // survive a full round trip.
        var plan = ManuscriptImport.Parse(epub, "salt.epub").Plan!;
        Assert.Equal("Salt and Iron", plan.Title);
        Assert.Contains(plan.Chapters, c => c.Title == "The River" && c.BodyMarkdown.Contains("water was high"));
    }

    [Fact]
    public void The_print_html_and_pdf_build_from_a_small_book_on_tinted_paper()
    {
        // The with expression copies the default style and changes only the paper stock.
        var style = Style() with { PaperStock = "cream" };

        var html = StyledPrintHtml.Build(style, "Salt and Iron", "", "Ann Writer", Chapters);
        var pdf = StyledPdfPack.Build(style, "Salt and Iron", "", "Ann Writer", Chapters, new PackWatermark("Review copy"));

        Assert.Contains("data-format=\"print\"", html);
        Assert.Contains("The salt is gone", html);
        // Two short chapters must still produce at least three pages.
        Assert.True(StyledPdfPack.CountPages(pdf) >= 3);
        using var document = UglyToad.PdfPig.PdfDocument.Open(pdf);
        // PdfPig splits page text into words; joining them with spaces lets the multi-word phrases
        // below be matched.
        var text = string.Join(" ", document.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
        Assert.Contains("The salt is gone.", text);
        Assert.Contains("The River", text);
    }

    [Fact]
    public void The_export_pack_holds_epub_pdf_and_manifest_and_marks_a_watermark()
    {
        var pack = ExportPack.Build(Style(), "Salt and Iron", null, "Ann Writer", Chapters, new PackWatermark("Review copy"));

        Assert.True(pack.Watermarked);
        Assert.Contains("The River", pack.Manifest);
        // LiveArchive packs the EPUB and PDF into one archive, and ReadArchive maps each file
        // name, derived from the title, back to its bytes.
        var files = ExportPack.ReadArchive(ExportPack.LiveArchive("Salt and Iron", pack));
        Assert.Equal(pack.Epub, files[ExportPack.EpubFileName("Salt and Iron")]);
        // Every PDF file starts with the "%PDF" header.
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(files[ExportPack.PdfFileName("Salt and Iron")], 0, 4));
    }

    /// <summary>
    /// The creation time is fixed at the Unix epoch, so only the id varies between calls.
    /// </summary>
    private static BookStyle Style() => BookStyleRules.Default(Guid.NewGuid(), DateTimeOffset.UnixEpoch);
}
