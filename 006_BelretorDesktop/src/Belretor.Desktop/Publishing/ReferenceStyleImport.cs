/*
 * Turns an EPUB reference, and optionally a PDF, into publishing settings, fonts and images for
 * one book. Prepare decodes embedded font faces and keeps only those whose metadata yields a
 * licence. It renames font families to the names in the EPUB's font-file table, builds an
 * advanced-mode style, runs style recovery and assembles the settings with a warning. ApplyAsync
 * reads the files under a 20 MB cap and calls Prepare. It can then re-measure the style from the
 * PDF, and saves the references, the fonts and then the settings.
 */
using System.Text.Json;
using Belretor.Core.Library;
using Belretor.Domain;
using Belretor.Domain.Entities;

namespace Belretor.Desktop.Publishing;

public sealed record PreparedPublicationImport(LocalPublishingSettings Settings, IReadOnlyList<LocalPublishingFont> Fonts, IReadOnlyList<LocalPublishingImage> Images, string Warning);

public static class ReferenceStyleImport
{
    public static PreparedPublicationImport Prepare(PublicationReference reference, Guid bookId)
    {
        var fonts = new List<LocalPublishingFont>(); var blocked = new HashSet<string>();
        var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Maps a declared family to its recorded real name; names without an alias pass through
        // unchanged, so blocked families keep their declared names.
        string Family(string value) => aliases.TryGetValue(value, out var family) ? family : value;
        foreach (var family in reference.Plan.Style?.Fonts ?? [])
            foreach (var face in family.Faces) if (face.Base64 is not null)
            {
                var bytes = Convert.FromBase64String(face.Base64); var licence = PublishingFontInspector.LicenceFromMetadata(bytes);
                // Faces without Base64 are skipped silently; an unlicensed face adds its family to
                // the warning list, while other faces of the same family can still be imported.
                if (licence is null) blocked.Add(family.Family); else {
                    // For example, if family "Body" has face "a.ttf" and the file table maps
                    // "a.ttf" to "Real Serif", the alias becomes Body→Real Serif and the font is
                    // stored under Real Serif; the last licensed face of a family sets the alias.
                    var actual = reference.FontFamilies.TryGetValue(Path.GetFileName(face.FileName), out var named) ? named : family.Family;
                    aliases[family.Family] = actual; fonts.Add(PublishingFontInspector.Read(bytes, Path.GetFileName(face.FileName), licence, "Imported EPUB font: " + face.FileName) with { Family = actual });
                }
            }
        var css = reference.EbookCss; var source = reference.Plan.Style?.ToBookStyle(bookId, DateTimeOffset.UtcNow) ?? new BookStyle { BookId = bookId };
        var style = source with { EbookCss = css, StyleMode = "advanced", DropCap = false };
        var blockStyles = BookStyleElements.Parse(style.Elements).ToDictionary(p => p.Key, p => p.Value);
        // Block styles are remapped too, so element fonts point at the same imported families as
        // the body and heading fonts.
        foreach (var type in blockStyles.Values) if (type.Font is not null) type.Font = Family(type.Font);
        style = style with { BodyFont = Family(style.BodyFont), HeadingFont = Family(style.HeadingFont), Elements = BookStyleElements.Serialise(blockStyles) };
        // Recovery sees the remapped style, the raw EPUB CSS and only the licensed fonts.
        var recovered = PublicationStyleRecovery.Recover(style, reference.EbookCss, fonts.Select(f => new BookStyleFontFile(f.Family, f.Weight, f.Italic, f.Bytes, f.Format)).ToArray());
        style = recovered.Style;
        // Front and back matter left out of the plan become fallback markdown, used only when the
        // reference carries no explicit matter.
        var front = reference.Plan.Chapters.Where(c => !c.Included && c.Role == "front_matter").ToArray();
        var back = reference.Plan.Chapters.Where(c => !c.Included && c.Role == "back_matter").ToArray();
        var images = reference.Images.Select(p => new LocalPublishingImage(p.Key, p.Value.ContentType, p.Value.Bytes)).ToList();
        if (reference.Cover is not null) images.Add(new LocalPublishingImage("cover/" + reference.Cover.FileName, reference.Cover.ContentType, reference.Cover.Bytes));
        var settings = new LocalPublishingSettings { AuthorName = reference.AuthorName, StyleJson = JsonSerializer.Serialize(style, LocalPublicationService.Json), FrontMatterMarkdown = reference.FrontMatterMarkdown ?? Matter(front), BackMatterMarkdown = reference.BackMatterMarkdown ?? Matter(back), Language = "en-GB", IncludeContents = false };
        // Any blocked family replaces the success message entirely, and the recovery warnings are
        // then dropped.
        return new(settings, fonts, images, blocked.Count == 0 ? "Recovered EPUB typography, embedded fonts and semantic blocks. Review print layout before exporting." + (recovered.Warnings.Count == 0 ? "" : " " + string.Join(" ", recovered.Warnings)) : "Recovered the style. Add original font licences before using: " + string.Join(", ", blocked));
    }

    public static async Task<string> ApplyAsync(ILocalLibrary library, Guid bookId, string epubPath, string? pdfPath = null, CancellationToken token = default)
    {
        var bytes = await ReadBoundedAsync(epubPath, token); var reference = await Task.Run(() => PublicationReferenceImport.ReadEpub(bytes, Path.GetFileName(epubPath)), token); var prepared = Prepare(reference, bookId);
        // Existing settings are kept and only their StyleJson is replaced; the prepared images and
        // matter text are not applied here.
        var settings = await library.ReadPublishingSettingsAsync(bookId, token) with { StyleJson = prepared.Settings.StyleJson };
        byte[]? pdfBytes = null;
        if (!string.IsNullOrWhiteSpace(pdfPath))
        {
            pdfBytes = await ReadBoundedAsync(pdfPath, token);
            // The style is rebuilt from the merged settings, so the PDF measurement adjusts the
            // imported style.
            var style = LocalPublicationService.Style(settings, bookId);
            settings = settings with { StyleJson = JsonSerializer.Serialize(MeasurePrint(style, pdfBytes), LocalPublicationService.Json) };
        }
        // The saves run one after another, and nothing here undoes earlier saves if a later one
        // throws.
        await library.SavePublishingReferenceAsync(bookId, new(Path.GetFileName(epubPath), bytes), token);
        if (pdfBytes is not null) await library.SavePublishingReferenceAsync(bookId, new(Path.GetFileName(pdfPath!), pdfBytes), token);
        foreach (var font in prepared.Fonts) await library.SavePublishingFontAsync(bookId, font, token);
        await library.SavePublishingSettingsAsync(bookId, settings, token);
        return prepared.Warning + (pdfBytes is null ? "" : " PDF trim and body size were measured; check margins, openers and page breaks in the actual PDF preview.");
    }

    /// <summary>Use the submitted PDF as the page authority for the few decisions an EPUB cannot make reliably.</summary>
    public static BookStyle MeasurePrint(BookStyle style, byte[] pdf)
    {
        using var document = UglyToad.PdfPig.PdfDocument.Open(pdf); var first = document.GetPage(1);
        // PDF points are 1/72 inch, so a 432×648 pt page gives 6×9 inches.
        var width = (decimal)first.Width / 72m; var height = (decimal)first.Height / 72m;
        // A named size matches within 0.03 inch on both sides; with no match, the existing
        // PageSize stays.
        var size = BookStylePageSizes.All.FirstOrDefault(size => { var actual = BookStylePageSizes.Inches(size); return Math.Abs(actual.Width - width) < .03m && Math.Abs(actual.Height - height) < .03m; }) ?? style.PageSize;
        // The body size is the most frequent size, rounded to 0.1 pt, between 6 and 18 pt among
        // letter glyphs on the first 24 pages; 1000 letters at 10.5 and 300 at 14 give 10.5.
        var sizes = document.GetPages().Take(24).SelectMany(p => p.Letters).Where(l => l.FontSize is >= 6 and <= 18 && l.Value.Any(char.IsLetter)).GroupBy(l => Math.Round(l.FontSize, 1)).OrderByDescending(g => g.Count()).Select(g => (decimal?)g.Key).FirstOrDefault();
        return style with { PageSize = size, BodySizePt = sizes ?? style.BodySizePt, PaperStock = "white" };
    }

    /// <summary>
    /// Each chapter becomes a "# Title" heading followed by its body, with blank lines between
    /// chapters.
    /// </summary>
    private static string Matter(IEnumerable<ImportChapter> chapters) => string.Join("\n\n", chapters.Select(c => "# " + c.Title + "\n\n" + c.BodyMarkdown));
    private static async Task<byte[]> ReadBoundedAsync(string path, CancellationToken token)
    {
        // The size is checked before reading and again after, since the file can change in
        // between; the cap is 20,971,520 bytes.
        if (new FileInfo(path).Length > 20 * 1024 * 1024) throw new InvalidDataException("Choose a reference smaller than 20 MB.");
        var bytes = await File.ReadAllBytesAsync(path, token); if (bytes.Length > 20 * 1024 * 1024) throw new InvalidDataException("The reference grew beyond the import limit."); return bytes;
    }
}
