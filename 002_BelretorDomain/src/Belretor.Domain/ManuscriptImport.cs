namespace Belretor.Domain;

/// <summary>The outcome of reading a manuscript file: a plan, or an <see cref="ImportErrorCodes"/> code.</summary>
public sealed record ImportParseResult(ImportPlan? Plan, string? ErrorCode = null)
{
    public bool Ok => Plan is not null && ErrorCode is null;

    public static ImportParseResult Success(ImportPlan plan) => new(plan);

    public static ImportParseResult Fail(string errorCode) => new(null, errorCode);
}

/// <summary>
/// The entry of every manuscript import. The file's content picks the reader (PDF, EPUB, DOCX, or a ZIP of
/// drafts); when the content is not recognised, the file's extension does. Embedded images ride along.
/// </summary>
public static class ManuscriptImport
{
    public static ImportParseResult Parse(byte[] bytes, string fileName)
    {
        if (bytes is null || bytes.Length == 0) return ImportParseResult.Fail(ImportErrorCodes.Empty);
        if (bytes.Length > ManuscriptImportLimits.MaxUploadBytes) return ImportParseResult.Fail(ImportErrorCodes.TooLarge);

        var title = TitleFromFileName(fileName);
        var result = FormatOf(bytes, Path.GetExtension(fileName ?? "").TrimStart('.').ToLowerInvariant()) switch
        {
            ImportFormats.Pdf => PdfImport.Parse(bytes, title),
            ImportFormats.Epub => EpubImport.Parse(bytes, title),
            ImportFormats.Docx => DocxImport.Parse(bytes, title),
            ImportFormats.Zip => ZipImport.Parse(bytes, title),
            _ => ImportParseResult.Fail(ImportErrorCodes.UnsupportedType),
        };
        return result.Plan is null
            ? result
            : result with { Plan = result.Plan with { Images = ImportImageExtract.TryExtract(bytes, result.Plan.Format) } };
    }

    /// <summary>Classifies and numbers the chapters and wraps them in a plan; no readable chapter fails.</summary>
    public static ImportParseResult Finish(
        string title,
        IReadOnlyList<ImportChapter> chapters,
        IReadOnlyList<ImportBibleEntry> bible,
        string format,
        string? warning = null,
        ImportStyle? style = null)
    {
        var bookTitle = TitleRules.Validate(title) is null ? TitleRules.Normalise(title) : "Imported manuscript";
        var finished = ManuscriptChapterSplit.Finalise(bookTitle, chapters);
        if (finished.All(c => string.IsNullOrWhiteSpace(c.BodyMarkdown)))
            return ImportParseResult.Fail(ImportErrorCodes.NoChapters);
        return ImportParseResult.Success(new ImportPlan(
            bookTitle, finished, bible, format, warning ?? "", Array.Empty<ImportImage>(), null, Style: style));
    }

    public static string TitleFromFileName(string fileName) => ManuscriptChapterSplit.TitleFromFileName(fileName);

    /// <summary>True when the bytes open with a ZIP local-file header.</summary>
    public static bool LooksZip(byte[] bytes) =>
        bytes is { Length: >= 4 } && bytes[0] == 'P' && bytes[1] == 'K' && bytes[2] == 3 && bytes[3] == 4;

    private static string? FormatOf(byte[] bytes, string extension)
    {
        if (bytes.AsSpan().StartsWith("%PDF-"u8)) return ImportFormats.Pdf;
        if (LooksZip(bytes) && EpubImport.LooksLikeEpub(bytes)) return ImportFormats.Epub;
        if (DocxImport.LooksLikeDocx(bytes)) return ImportFormats.Docx;
        if (extension is ImportFormats.Pdf or ImportFormats.Epub or ImportFormats.Docx or ImportFormats.Zip) return extension;
        return LooksZip(bytes) ? ImportFormats.Zip : null;
    }
}
