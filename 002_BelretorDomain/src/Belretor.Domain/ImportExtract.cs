using System.IO.Compression;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Belretor.Domain;

/// <summary>What an import should pull out of the uploaded file, beyond the talk proposal.</summary>
/// <remarks>
/// SpanLabel names individual segments ("Chapter 1", "Section 2") so a stitched, summarized result can
/// still explain its parts. SeriesTitle marks an import that is part of a chronological run.
/// </remarks>
public sealed record ImportExtractContext(
    string BookTitle,
    string? Manuscript,
    IReadOnlyList<TalkBibleEntry> Bible,
    IReadOnlyList<string>? AllowedTypes = null,
    string SpanLabel = "",
    string? SeriesTitle = null);

/// <summary>
/// A binary image pulled from an uploaded file. <see cref="IsLikelyCover"/> is a heuristic pick for the
/// cover slot (first EPUB item flagged cover-image, or the first image). <see cref="Kind"/> records why
/// the slot was chosen ("cover_candidate" or "extra"), surfaced to the curator so a title page or a
/// chapter illustration is not mistaken for the cover while the top-ranked candidate can still be it.
/// </summary>
public sealed record ImportImage(
    string FileName,
    string ContentType,
    byte[] Bytes,
    bool IsLikelyCover,
    string Kind);

/// <summary>
/// Best-effort extraction of embedded images from an uploaded file so an EPUB's cover art (or a
/// picture-rich PDF/DOCX) can ride along with a leaderless Record. Never throws: a malformed archive
/// simply yields no images.
///
/// EPUB flow: the container's OPF manifest is walked for items whose media-type is image/*, and any
/// item declared properties="cover-image" / id="cover" gets the cover slot; otherwise the first
/// manifest image does. PDF: embedded images are read with PdfPig, bounded at 400 pages and 80 image
/// attempts, the first one becoming the cover candidate. DOCX (OOXML-based) and loose ZIPs fall back to every
/// image part found.
/// </summary>
public static class ImportImageExtract
{
    /// <summary>
    /// Caps per file: at most 40 images of up to 20 MiB (20,971,520 bytes) each, so one import can
    /// hold up to 800 MiB of image bytes.
    /// </summary>
    public const int MaxImages = 40;
    public const int MaxImageBytes = 20 * 1024 * 1024;

    // --- public surface -----------------------------------------------------

    /// <summary>Extract images from the file matching <paramref name="format"/> ("epub"|"pdf"|"zip"|"docx").</summary>
    public static IReadOnlyList<ImportImage> TryExtract(byte[] bytes, string format)
    {
        // Any exception, including a failed PdfDocument.Open that FromPdf does not catch itself,
        // yields an empty list rather than failing the import.
        try
        {
            return format switch
            {
                "epub" => FromEpub(bytes),
                "pdf" => FromPdf(bytes),
                "zip" or "docx" => FromLooseImages(ZipImport.ReadSafeBinaryEntries(bytes)),
                _ => Array.Empty<ImportImage>()
            };
        }
        catch (Exception)
        {
            return Array.Empty<ImportImage>();
        }
    }

    /// <summary>Walk the EPUB container's OPF manifest and pull image/* items.</summary>
    public static IReadOnlyList<ImportImage> FromEpub(byte[] bytes)
    {
        Dictionary<string, byte[]> files;
        Dictionary<string, string> texts;
        try
        {
            files = ZipImport.ReadSafeBinaryEntries(bytes);
            texts = ZipImport.ReadSafeTextEntries(bytes);
        }
        catch (InvalidDataException)
        {
            return Array.Empty<ImportImage>();
        }

        string opfPath;
        XDocument opf;
        if (!TryFindOpf(texts, out opfPath, out opf))
            return FromLooseImages(files);

        // Keeps the trailing slash, so "OEBPS/content.opf" gives "OEBPS/" and a root-level
        // "content.opf" gives "".
        var opfDir = opfPath.Contains('/', StringComparison.Ordinal)
            ? opfPath[..(opfPath.LastIndexOf('/') + 1)]
            : "";

        var result = new List<ImportImage>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var manifest = opf.Descendants().Where(e => e.Name.LocalName == "item").ToList();

        foreach (var item in manifest)
        {
            if (result.Count >= MaxImages) break;
            var href = item.Attribute("href")?.Value;
            var mediaType = item.Attribute("media-type")?.Value ?? "";
            if (string.IsNullOrWhiteSpace(href)) continue;
            if (!mediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) continue;

            // Example: opfDir "OEBPS/" plus href "../Images/c.jpg" normalizes to "Images/c.jpg".
            var entryPath = NormalizePath(opfDir + href);
            // Falls back to the raw href when it does not resolve relative to the OPF folder, e.g.
            // an href that already includes the folder.
            if (!files.TryGetValue(entryPath, out var bytesItem) && !files.TryGetValue(href, out bytesItem))
                continue;
            if (bytesItem.Length == 0 || bytesItem.Length > MaxImageBytes) continue;
            // Dedup runs on the normalized path and ignores case, so two manifest items pointing
            // at one entry add it once.
            if (!seen.Add(entryPath)) continue;

            var contentType = CoverRules.DetectContentType(bytesItem, href, mediaType);
            if (contentType == null) continue; // unsupported image kind

            var properties = item.Attribute("properties")?.Value ?? "";
            var id = item.Attribute("id")?.Value ?? "";
            // Any id containing "cover" matches, so several items can come out flagged as cover
            // candidates.
            var isCoverFlag = properties.Contains("cover-image", StringComparison.OrdinalIgnoreCase)
                              || id.Equals("cover", StringComparison.OrdinalIgnoreCase)
                              || id.Contains("cover", StringComparison.OrdinalIgnoreCase);

            result.Add(new ImportImage(
                Path.GetFileName(href),
                contentType,
                bytesItem,
                isCoverFlag,
                isCoverFlag ? "cover_candidate" : "extra"));
        }

        // An OPF that lists no usable images still gets the sniff over every archive part.
        if (result.Count == 0)
            return FromLooseImages(files);

        // Only when nothing was flagged does the first image in manifest order take the cover
        // slot.
        if (!result.Any(i => i.IsLikelyCover) && result.Count > 0)
        {
            var first = result[0];
            result[0] = first with { IsLikelyCover = true, Kind = "cover_candidate" };
        }

        return result;
    }

    /// <summary>Read images embedded in a PDF's pages, each capped in size and count.</summary>
    public static IReadOnlyList<ImportImage> FromPdf(byte[] bytes)
    {
        using var document = PdfDocument.Open(bytes);
        var images = new List<ImportImage>();
        // Counts images kept, not pages: names run page-1, page-2, and so on in the order images
        // are accepted.
        var pageNo = 1;
        var pageScanned = 0;
        var attempted = 0;
        long decodedBytes = 0;
        foreach (var page in document.GetPages())
        {
            pageScanned++;
            // Incremented before the check, so exactly MaxPdfPages pages are read at most.
            if (pageScanned > ImportComplexity.MaxPdfPages) break;

            IEnumerable<IPdfImage> pageImages;
            // A page whose images cannot be listed is skipped and the scan goes on.
            try { pageImages = page.GetImages(); }
            catch (Exception) { continue; }

            foreach (var img in pageImages)
            {
                // Checked before each read, so the caps stop decoding early and still mark a
                // cover.
                if (images.Count >= MaxImages || attempted >= ImportComplexity.MaxPdfImageAttempts)
                    return MarkFirstCover(images);

                byte[]? imgBytes;
                try { imgBytes = ReadPdfImage(img, ref attempted, ref decodedBytes); }
                catch (Exception) { continue; }

                // Results of 32 bytes or fewer are dropped as too small to be a real image.
                if (imgBytes == null || imgBytes.Length < 32 || imgBytes.Length > MaxImageBytes) continue;

                var contentType = CoverRules.DetectContentType(imgBytes, $"page-{pageNo}.png");
                if (contentType == null) continue;

                // The extension comes from the detected content type, not from the hint name
                // passed above.
                images.Add(new ImportImage(
                    $"page-{pageNo}{ExtensionFor(contentType)}",
                    contentType,
                    imgBytes,
                    false,
                    "extra"));
                pageNo++;
            }
        }

        return MarkFirstCover(images);
    }

    /// <summary>DOCX / loose ZIP aren't guaranteed; sniff every binary part for a recognised image.</summary>
    private static IReadOnlyList<ImportImage> FromLooseImages(Dictionary<string, byte[]> files)
    {
        var images = new List<ImportImage>();
        // Sorting by name ignoring case makes the output, and the fallback cover pick, independent
        // of archive order.
        foreach (var (name, bytes) in files.OrderBy(f => f.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (images.Count >= MaxImages) break;
            if (bytes.Length == 0 || bytes.Length > MaxImageBytes) continue;

            var contentType = CoverRules.DetectContentType(bytes, name);
            if (contentType == null) continue;

            var leaf = Path.GetFileName(name);
            // Any file whose name contains "cover" is flagged, in any folder.
            var isCover = leaf.Contains("cover", StringComparison.OrdinalIgnoreCase);
            images.Add(new ImportImage(leaf, contentType, bytes, isCover, isCover ? "cover_candidate" : "extra"));
        }

        return MarkFirstCover(images);
    }

    /// <summary>
    /// Mutates the list in place. An empty list, or one that already has a cover flag, is returned
    /// unchanged.
    /// </summary>
    private static IReadOnlyList<ImportImage> MarkFirstCover(List<ImportImage> images)
    {
        if (images.Count == 0) return images;
        if (images.Any(i => i.IsLikelyCover)) return images;
        var first = images[0];
        images[0] = first with { IsLikelyCover = true, Kind = "cover_candidate" };
        return images;
    }

    /// <summary>
    /// Budgeting happens before any decode: TryBeginPdfImage sees the dimensions and raw length,
    /// with 0 used when RawMemory cannot be read.
    /// </summary>
    private static byte[]? ReadPdfImage(IPdfImage image, ref int attempts, ref long decodedBytes)
    {
        int rawLength;
        try { rawLength = image.RawMemory.Length; }
        catch (Exception) { rawLength = 0; }
        if (!ImportComplexity.TryBeginPdfImage(ref attempts, ref decodedBytes,
                image.WidthInSamples, image.HeightInSamples, rawLength))
            return null;

        // Prefer a re-encoded PNG (unified representation); fall back to an element image's raw bytes.
        try
        {
            if (image.TryGetPng(out var png) && png != null && png.Length > 32)
            {
                // Decoded size is accounted before the 20 MiB check, so an oversized image still
                // uses up the budget.
                ImportComplexity.AccountDecodedPdfImage(ref decodedBytes, png.Length);
                return png.Length > MaxImageBytes ? null : png;
            }
        }
        catch (Exception) { /* not a PNG target (inline jp2, etc.) - try raw bytes */ }

        try
        {
            // Raw bytes stay in the image's own encoding. The later content-type detection decides
            // whether they are kept.
            Span<byte> span = image.RawBytes;
            if (span.Length <= 32) return null;
            ImportComplexity.AccountDecodedPdfImage(ref decodedBytes, span.Length);
            return span.Length > MaxImageBytes ? null : span.ToArray();
        }
        catch (Exception) { return null; }
    }

    private static bool TryFindOpf(Dictionary<string, string> files, out string path, out XDocument opf)
    {
        path = "";
        // out parameters need values on every path, including the false returns.
        opf = new XDocument();

        // Only these two spellings of the container path are tried.
        if (files.TryGetValue("META-INF/container.xml", out var container)
            || files.TryGetValue("meta-inf/container.xml", out container))
        {
            try
            {
                var containerDoc = XDocument.Parse(container);
                var rootfile = containerDoc.Descendants()
                    .FirstOrDefault(e => e.Name.LocalName == "rootfile");
                var full = rootfile?.Attribute("full-path")?.Value;
                if (!string.IsNullOrWhiteSpace(full))
                {
                    var normalized = NormalizePath(full);
                    // A full-path missing from the text entries falls through to the .opf sniff.
                    if (files.TryGetValue(normalized, out var o))
                    {
                        path = normalized;
                        opf = XDocument.Parse(o);
                        return true;
                    }
                }
            }
            catch (Exception) { /* fall through to *.opf sniff */ }
        }

        // Takes whichever .opf key the dictionary yields first.
        var sniff = files.FirstOrDefault(f => f.Key.EndsWith(".opf", StringComparison.OrdinalIgnoreCase));
        if (sniff.Key == null) return false;

        try
        {
            path = sniff.Key;
            opf = XDocument.Parse(sniff.Value);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// ".." above the root is dropped, so the result never climbs out of the archive. "a//./b/../c"
    /// gives "a/c" and "../../x" gives "x".
    /// </summary>
    private static string NormalizePath(string path)
    {
        var cleaned = path.Replace('\\', '/');
        var segments = new List<string>();
        foreach (var seg in cleaned.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (seg == ".") continue;
            if (seg == ".." && segments.Count > 0) { segments.RemoveAt(segments.Count - 1); continue; }
            if (seg == "..") continue;
            segments.Add(seg);
        }
        return string.Join('/', segments);
    }

    private static string ExtensionFor(string contentType) => contentType switch
    {
        "image/jpeg" => ".jpg",
        "image/webp" => ".webp",
        _ => ".png"
    };
}
