/*
 * Builds small manuscript files entirely in memory and returns their bytes, so the import tests
 * need no fixtures on disk. Zip writes plain text entries and also serves Epub, which assembles
 * the container, package and chapter XHTML files as strings. Docx builds a WordprocessingML body
 * with OpenXml, and Pdf draws lines of text with PdfPig's document builder.
 */
using System.IO.Compression;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Belretor.Tests.Domain;

/// <summary>Small manuscript files for the import tests: DOCX, EPUB, PDF and ZIP.</summary>
internal static class BookFiles
{
    /// <summary>
    /// Entries are written in the order given, so a caller controls which file comes first in the
    /// archive.
    /// </summary>
    public static byte[] Zip(params (string Path, string Text)[] entries)
    {
        using var ms = new MemoryStream();
        // leaveOpen is true so the memory stream is still usable after the archive is disposed;
        // the archive only writes its central directory on dispose, which is why ToArray comes
        // after the using block.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (path, text) in entries)
            {
                // UTF8Encoding(false) writes no byte-order mark, so an entry holds exactly the
                // text. Disposing the writer closes the entry before the next one is created,
                // because a ZipArchive in Create mode can only have one entry open at a time.
                using var writer = new StreamWriter(zip.CreateEntry(path).Open(), new UTF8Encoding(false));
                writer.Write(text);
            }
        return ms.ToArray();
    }

    /// <summary>One Heading 1 paragraph and one body paragraph per chapter.</summary>
    public static byte[] Docx(params (string Heading, string Body)[] chapters)
    {
        using var ms = new MemoryStream();
        // The package is saved into the stream when it is disposed, so the bytes are read only
        // after this block ends.
        using (var doc = WordprocessingDocument.Create(ms, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            var body = new Body();
            foreach (var (heading, text) in chapters)
            {
                // Only the style id "Heading1" is set; no styles part is added, so the heading is
                // recognised by that id alone.
                body.Append(new Paragraph(new ParagraphProperties(new ParagraphStyleId { Val = "Heading1" }), new Run(new Text(heading))));
                body.Append(new Paragraph(new Run(new Text(text))));
            }
            doc.AddMainDocumentPart().Document = new Document(body);
        }
        return ms.ToArray();
    }

    /// <summary>An EPUB 3 whose chapters open with a styled "Chapter N: Title" heading.</summary>
    public static byte[] Epub(string title, string css, params (string Title, string Body)[] chapters)
    {
        // Chapter ids are 1-based and shared between manifest and spine: the chapter at index 0
        // becomes id "c1" with file "c1.xhtml".
        var items = chapters.Select((c, i) => $"""<item id="c{i + 1}" href="c{i + 1}.xhtml" media-type="application/xhtml+xml"/>""");
        var spine = chapters.Select((c, i) => $"""<itemref idref="c{i + 1}"/>""");
        // container.xml points readers at OEBPS/content.opf, which lists the stylesheet and every
        // chapter in the manifest and the reading order in the spine.
        var files = new List<(string, string)>
        {
            ("mimetype", "application/epub+zip"),
            ("META-INF/container.xml", """<?xml version="1.0"?><container version="1.0" xmlns="urn:oasis:names:tc:opendocument:xmlns:container"><rootfiles><rootfile full-path="OEBPS/content.opf" media-type="application/oebps-package+xml"/></rootfiles></container>"""),
            ("OEBPS/content.opf", $"""<?xml version="1.0"?><package xmlns="http://www.idpf.org/2007/opf" version="3.0"><metadata xmlns:dc="http://purl.org/dc/elements/1.1/"><dc:title>{title}</dc:title><dc:creator>Ann Writer</dc:creator></metadata><manifest><item id="css" href="styles.css" media-type="text/css"/>{string.Concat(items)}</manifest><spine>{string.Concat(spine)}</spine></package>"""),
            ("OEBPS/styles.css", css),
        };
        // Each heading splits into a "Chapter N" number span and a title span, the shape the
        // reference import reads numbers and titles from.
        files.AddRange(chapters.Select((c, i) => ($"OEBPS/c{i + 1}.xhtml",
            $"""<?xml version="1.0" encoding="utf-8"?><html xmlns="http://www.w3.org/1999/xhtml"><head><title>{c.Title}</title><link rel="stylesheet" href="styles.css"/></head><body><h1 class="chapter-heading"><span class="chapter-number">Chapter {i + 1}</span>: <span class="chapter-title">{c.Title}</span></h1><p>{c.Body}</p></body></html>""")));
        return Zip([.. files]);
    }

    /// <summary>One page per entry, each line drawn as text.</summary>
    public static byte[] Pdf(params string[][] pages)
    {
        using var builder = new PdfDocumentBuilder();
        // Helvetica is one of the standard 14 PDF fonts, so no font file has to be supplied.
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var lines in pages)
        {
            var page = builder.AddPage(UglyToad.PdfPig.Content.PageSize.A5);
            for (var i = 0; i < lines.Length; i++)
                page.AddText(lines[i], 11, new PdfPoint(50, 540 - i * 20), font);
        }
        return builder.Build();
    }
}
