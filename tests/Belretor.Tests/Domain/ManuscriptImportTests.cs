/*
 * Tests ManuscriptImport.Parse on docx, epub, pdf and zip books that the BookFiles helpers build
 * in memory. Success cases go through Imported, which asserts Ok and the detected format before
 * returning the plan. AssertChapters then checks the chapter titles in order and that no chapter
 * body is blank. Failure cases check that a failed result carries no plan and the expected error
 * code.
 */
using Belretor.Domain;
using Xunit;

namespace Belretor.Tests.Domain;

public class ManuscriptImportTests
{
    private static ImportPlan Imported(byte[] bytes, string fileName, string format)
    {
        var result = ManuscriptImport.Parse(bytes, fileName);
        // Passing ErrorCode as the message makes a failed assertion show which code Parse
        // returned.
        Assert.True(result.Ok, result.ErrorCode);
        Assert.Equal(format, result.Plan!.Format);
        return result.Plan;
    }

    private static void AssertChapters(ImportPlan plan, params string[] titles)
    {
        Assert.Equal(titles, plan.Chapters.Select(c => c.Title));
        Assert.All(plan.Chapters, c => Assert.False(string.IsNullOrWhiteSpace(c.BodyMarkdown)));
    }

    [Fact]
    public void A_docx_imports_under_its_file_name_with_a_chapter_per_heading()
    {
        var plan = Imported(BookFiles.Docx(("Chapter 1: The Road", "Mara left at dawn."), ("Chapter 2: The River", "The water was high.")),
            "the-long-road.docx", "docx");

        // The expected title drops the extension, turns hyphens into spaces and capitalizes each
        // word, so "the-long-road.docx" gives "The Long Road"; the "Chapter N:" prefix is likewise
        // expected to be gone from the chapter titles.
        Assert.Equal("The Long Road", plan.Title);
        AssertChapters(plan, "The Road", "The River");
        Assert.Equal([1, 2], plan.Chapters.Select(c => c.Number));
    }

    [Fact]
    public void An_epub_imports_under_its_package_title_in_spine_order()
    {
        var plan = Imported(BookFiles.Epub("Salt and Iron", "p{margin:0}", ("The Road", "Mara left at dawn."), ("The River", "The water was high.")),
            "whatever.epub", "epub");

        // The title comes from the package metadata, so the file name "whatever.epub" has no
        // effect on it.
        Assert.Equal("Salt and Iron", plan.Title);
        AssertChapters(plan, "The Road", "The River");
    }

    [Fact]
    public void An_epub_with_a_repeated_manifest_item_imports_with_its_fixed_leading_and_font_weights()
    {
        var built = BookFiles.Epub("Salt and Iron", "body{font-size:11pt;line-height:22pt}", ("The Road", "Mara left at dawn."));
        using var zip = new System.IO.Compression.ZipArchive(new MemoryStream(built));
        var item = """<item id="c1" href="c1.xhtml" media-type="application/xhtml+xml"/>""";
        // Copies every entry with the c1 manifest item written twice, and adds a font entry whose
        // name carries the SemiBold weight.
        var epub = BookFiles.Zip([.. zip.Entries.Select(e => (e.FullName, new StreamReader(e.Open()).ReadToEnd().Replace(item, item + item))),
            ("OEBPS/fonts/Lora-SemiBold.ttf", "true")]);

        var style = Imported(epub, "salt.epub", "epub").Style!;
        // A 22pt line height over an 11pt font size gives a ratio of 22 / 11 = 2.
        Assert.Equal(2m, style.LineHeight);
        // Expects one family with one face, whose weight of 600 matches the SemiBold in the font
        // entry's name.
        Assert.Equal(600, Assert.Single(Assert.Single(style.Fonts).Faces).Weight);
        // The repeated manifest item still yields a single heading rather than two.
        Assert.Equal(["The Road"], PublicationReferenceImport.ReadEpub(epub, "salt.epub").Headings.Select(h => h.Title));
    }

    [Fact]
    public void A_pdf_imports_with_a_chapter_per_chapter_line()
    {
        var plan = Imported(BookFiles.Pdf(["Chapter 1", "Mara left at dawn with the salt."], ["Chapter 2", "The water was high that spring."]),
            "salt-and-iron.pdf", "pdf");

        // Every word is capitalized here, so "and" becomes "And".
        Assert.Equal("Salt And Iron", plan.Title);
        Assert.Equal(2, plan.Chapters.Count);
        Assert.Contains("salt", plan.Chapters[0].BodyMarkdown);
        Assert.Contains("spring", plan.Chapters[1].BodyMarkdown);
        // Both pages carry text, so none are listed as lacking it.
        Assert.Empty(plan.PagesWithoutText);
    }

    [Fact]
    public void A_zip_of_markdown_drafts_imports_in_natural_file_order()
    {
        var plan = Imported(BookFiles.Zip(("10-home.md", "# Home\n\nThey came back."), ("README.md", "# Notes"),
                ("02-the-river.md", "# The River\n\nThe water was high."), ("01-the-road.md", "# The Road\n\nMara left at dawn.")),
            "drafts.zip", "zip");

        Assert.Equal("Drafts", plan.Title);
        // README.md is left out, and the numeric prefixes sort as 01, 02, 10, so Home comes last
        // even though it is listed first.
        AssertChapters(plan, "The Road", "The River", "Home");
    }

    [Theory]
    [InlineData("", "book.docx", ImportErrorCodes.Empty)]
    [InlineData("not a book", "book.txt", ImportErrorCodes.UnsupportedType)]
    [InlineData("PK-damaged", "book.docx", ImportErrorCodes.DocxNoText)]
    [InlineData("%PDF-1.7 damaged", "book.pdf", ImportErrorCodes.PdfNoText)]
    [InlineData("PK-damaged", "book.epub", ImportErrorCodes.ZipUnsafe)]
    public void A_damaged_or_unknown_file_gives_the_failure_result(string content, string fileName, string code)
    {
        // The ASCII "PK" and "%PDF" prefixes look like zip and pdf signatures while the rest is
        // damaged; the same "PK-damaged" expects DocxNoText under a .docx name but ZipUnsafe under
        // an .epub name.
        var result = ManuscriptImport.Parse(System.Text.Encoding.ASCII.GetBytes(content), fileName);

        Assert.False(result.Ok);
        Assert.Null(result.Plan);
        Assert.Equal(code, result.ErrorCode);
    }

    [Fact]
    public void Content_wins_over_the_file_name_and_a_zip_without_chapters_fails()
    {
        var docx = BookFiles.Docx(("Chapter 1: The Road", "Mara left at dawn."));
        // A docx named .zip is still detected as docx from its content.
        Assert.Equal("docx", ManuscriptImport.Parse(docx, "book.zip").Plan!.Format);
        // A zip holding only a stylesheet has no chapters, so it fails with NoChapters.
        Assert.Equal(ImportErrorCodes.NoChapters, ManuscriptImport.Parse(BookFiles.Zip(("notes.css", "p{}")), "book.zip").ErrorCode);
    }
}
