/*
 * Checks that LocalPublicationService turns a temporary library's single chapter into EPUB, DOCX
 * and PDF. Each output is opened with the matching reader, ZipArchive, Open XML SDK or PdfPig, and
 * searched for the chapter text. One test captures the publication content and calls
 * PublicationDocuments directly to see which front matter reaches the EPUB and which the print
 * HTML. StandIn finds the stubs/PrintRenderer folder for PDF rendering, and ImportExportTests uses
 * it as well.
 */
using System.IO.Compression;
using System.Text;
using Belretor.Desktop.Publishing;
using Belretor.Tests.Persistence;
using DocumentFormat.OpenXml.Packaging;
using Xunit;

namespace Belretor.Tests.Desktop;

public class PublicationExportTests
{
    /// <summary>
    /// Two paragraphs separated by a blank line, so the chapter text spans more than one block.
    /// </summary>
    private const string Body = "Mara left at dawn.\n\nThe salt is gone.";

    [Fact]
    public async Task A_book_exports_as_an_epub_holding_its_chapter()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var chapter = await temp.ChapterAsync(Body);

        var epub = await new LocalPublicationService(temp.Library).BuildAsync(chapter.BookId, "epub");

        using var zip = new ZipArchive(new MemoryStream(epub));
        // Only entries under OEBPS/ are read, the folder where the chapter pages are expected.
        var pages = zip.Entries.Where(e => e.FullName.StartsWith("OEBPS/", StringComparison.Ordinal))
            .Select(e => new StreamReader(e.Open()).ReadToEnd());
        Assert.Contains(pages, page => page.Contains("The salt is gone."));
    }

    // ExportWindow's Matter tab, with "Use different matter for PDF and DOCX" ticked (the drop cap splits a first word).
    [Fact]
    public async Task The_epub_carries_the_front_matter_and_the_print_its_own()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var chapter = await temp.ChapterAsync(Body);
        var settings = await temp.Library.ReadPublishingSettingsAsync(chapter.BookId);
        // Both front matters are set in one with-copy of the stored settings, so the other
        // settings stay as they were.
        await temp.Library.SavePublishingSettingsAsync(chapter.BookId,
            settings with { FrontMatterMarkdown = "# Dedication\n\nFor Ann.", PrintFrontMatterMarkdown = "For the printers." });

        var content = await new LocalPublicationService(temp.Library).CaptureAsync(chapter.BookId);

        using var zip = new ZipArchive(new MemoryStream(PublicationDocuments.BuildEpub(content)));
        var epub = string.Concat(zip.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()));
        var print = PublicationDocuments.BuildPrintHtml(content);
        // Each output carries only its own front matter: the EPUB the dedication, the print HTML
        // the printers' line.
        Assert.True(epub.Contains("Dedication") && epub.Contains("Ann.") && !epub.Contains("printers."));
        Assert.True(print.Contains("printers.") && !print.Contains("Ann."));
        // LastIndexOf finds the chapter's occurrence of the sentence, and the dedication must come
        // before it.
        Assert.True(epub.IndexOf("Ann.", StringComparison.Ordinal) < epub.LastIndexOf("The salt is gone.", StringComparison.Ordinal));
    }

    [Fact]
    public async Task A_book_exports_as_a_docx_holding_its_chapter_text()
    {
        await using var temp = await TempLibrary.CreateAsync();
        var chapter = await temp.ChapterAsync(Body);

        var docx = await new LocalPublicationService(temp.Library).BuildAsync(chapter.BookId, "docx");

        using var document = WordprocessingDocument.Open(new MemoryStream(docx), false);
        Assert.Contains("The salt is gone.", document.MainDocumentPart!.Document!.Body!.InnerText);
    }

    [Fact]
    public async Task A_book_exports_as_a_pdf_through_the_print_renderer()
    {
        // The variable is only set when missing, so a renderer directory already set in the
        // environment is used as is.
        if (Environment.GetEnvironmentVariable("BELRETOR_PRINT_RENDERER_DIRECTORY") is null)
            Environment.SetEnvironmentVariable("BELRETOR_PRINT_RENDERER_DIRECTORY", StandIn());
        await using var temp = await TempLibrary.CreateAsync();
        var chapter = await temp.ChapterAsync(Body);

        var pdf = await new LocalPublicationService(temp.Library).BuildAsync(chapter.BookId, "pdf");

        // A PDF file starts with the ASCII signature %PDF-, checked on the first five bytes.
        Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(pdf, 0, 5));
        using var document = UglyToad.PdfPig.PdfDocument.Open(pdf);
        Assert.Contains("salt", string.Join(" ", document.GetPages().Select(p => p.Text)));
    }

    /// <summary>The repository's stubs/PrintRenderer, found above the test's output folder.</summary>
    internal static string StandIn()
    {
        // Walks from the output folder up through each parent until the root, where Parent is
        // null, looking for stubs/PrintRenderer at every level.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "stubs", "PrintRenderer");
            if (Directory.Exists(candidate)) return candidate;
        }
        // Thrown when no ancestor folder holds stubs/PrintRenderer.
        throw new DirectoryNotFoundException("stubs/PrintRenderer");
    }
}
