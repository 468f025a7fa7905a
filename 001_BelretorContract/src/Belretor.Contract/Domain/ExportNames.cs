/*
 * Holds the export job status strings, builds the pack and per-format file names from a book
 * title, and lists the store steps the writer still does by hand.
 */
namespace Belretor.Domain;

/// <summary>
/// Export job status values, export file names and the store upload checklist.
/// </summary>
public static class ExportNames
{
    public const string StatusReady = "ready";
    public const string StatusFailed = "failed";
    public const string StatusStub = "stub";

    /// <summary>
    /// Each name is FileSlug.From(bookTitle) plus a fixed suffix, so the zip, EPUB, PDF and cover
    /// wrap of one title share one stem, and two titles with the same slug get the same names.
    /// </summary>
    public static string FileName(string bookTitle) => FileSlug.From(bookTitle) + "-export-pack.zip";

    public static string EpubFileName(string bookTitle) => FileSlug.From(bookTitle) + ".epub";

    public static string PdfFileName(string bookTitle) => FileSlug.From(bookTitle) + ".pdf";

    /// <summary>
    /// This name also ends in .pdf, so only the -cover-wrap suffix keeps it apart from PdfFileName
    /// for the same title.
    /// </summary>
    public static string CoverWrapFileName(string bookTitle) => FileSlug.From(bookTitle) + "-cover-wrap.pdf";

    /// <summary>What the writer still does in a store.</summary>
    public static readonly IReadOnlyList<string> UploadChecklist =
    [
        "Download the pack zip (EPUB and print PDF), or the individual files, Belretor built from your markdown and this book’s style rules.",
        "Open Amazon KDP (or IngramSpark) in your own browser — Belretor does not sign in or publish for you.",
        "Create or open the book title in the store dashboard.",
        "Upload the EPUB for the ebook and the PDF for print. Preview on the desk is the same BookStyle pipeline; stores may still reflow.",
        "Fill store metadata (title, author, description, keywords, categories) from your own copy.",
        "Set pricing and territories yourself.",
        "Preview the reader/print proof on the store site.",
        "Click publish on KDP or IngramSpark only when you are satisfied. There is no publish button in Belretor."
    ];
}
