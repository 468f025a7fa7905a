using System;
using System.IO;
using System.IO.Compression;

namespace Belretor.Domain;

/// <summary>
/// Pure complexity guards applied mid-walk inside each importer.
///
/// The byte and upload budgets elsewhere only bound how big a file may be in
/// bytes; these bound the *shape* of what a small file expands into — nesting,
/// node/element/page counts, image dimensions, and total uncompressed ZIP
/// bytes. Each guard is checked at the point an item is about to be visited or
/// added, not after the fact, so a crafted file cannot expand unboundedly
/// before the postcheck sees it.
///
/// Budgets are generous: a legitimate book well past tens of thousands of
/// elements and hundreds of pages still clears them all.
/// </summary>
internal static class ImportComplexity
{
    // ---- HTML ---------------------------------------------------------------
    public const int MaxHtmlNestingDepth = 64;
    public const int MaxHtmlNodes = 100_000;

    // ---- DOCX ---------------------------------------------------------------
    public const int MaxDocxElements = 100_000;
    public const int MaxDocxParagraphs = 20_000;

    // ---- PDF ----------------------------------------------------------------
    public const int MaxPdfPages = 400;
    public const int MaxExtractedCharacters = 2_000_000;
    public const int MaxPdfWords = 400_000;
    public const int MaxPdfImagePixels = 20_000_000;
    public const int MaxPdfImageAttempts = 80;
    public const int MaxPdfDecodedImageBytes = 32 * 1024 * 1024;

    /// <summary>
    /// Returns rather than throws, so callers write "throw Exceeded()".
    /// </summary>
    public static ImportTooComplexException Exceeded() => new();

    // -- HTML helpers ----------------------------------------------------------

    public static void EnsureHtmlDepth(int stackCount)
    {
        if (stackCount > MaxHtmlNestingDepth) throw Exceeded();
    }

    public static void EnsureWriterDepth(int depth)
    {
        // Allows one level of headroom over the parse limit: depth 65 passes and 66 throws.
        if (depth > MaxHtmlNestingDepth + 1) throw Exceeded();
    }

    public static void AddHtmlNode(ref int count)
    {
        count++;
        if (count > MaxHtmlNodes) throw Exceeded();
    }

    // -- DOCX helpers ----------------------------------------------------------

    public static void AddDocxElement(ref int count)
    {
        count++;
        if (count > MaxDocxElements) throw Exceeded();
    }

    public static void AddDocxParagraph(ref int count)
    {
        count++;
        if (count > MaxDocxParagraphs) throw Exceeded();
    }

    // -- PDF helpers -----------------------------------------------------------

    public static void EnsurePdfPages(int pages)
    {
        if (pages > MaxPdfPages) throw Exceeded();
    }

    public static void EnsureExtractedCharacters(int count)
    {
        if (count > MaxExtractedCharacters) throw Exceeded();
    }

    public static void AddExtractedCharacters(ref int count, int extra)
    {
        if (extra <= 0) return;
        // Compared by subtraction so the sum never overflows int. For example, count 1,999,000
        // plus 2,000 throws because 1,999,000 exceeds 1,998,000.
        if (extra > MaxExtractedCharacters || count > MaxExtractedCharacters - extra)
            throw Exceeded();
        count += extra;
    }

    public static void EnsurePdfWords(int count)
    {
        if (count > MaxPdfWords) throw Exceeded();
    }

    // Decoding a few inline images pixel by pixel (RGBA = 4 bytes each) to run
    // the OCR preflight is bounded only by image dimensions, so a tiny image
    // claiming enormous dimensions is the same pixel blowup the unconditional
    // whole-PDF expansion allowed. Decline anything that large before decoding.
    public static bool PdfImageTooLarge(int width, int height, int declaredBytes)
    {
        if (declaredBytes > 20 * 1024 * 1024) return true;
        if (width <= 0 || height <= 0) return true;
        // The long product avoids int overflow for large claimed sizes. 5000×4000 sits exactly on
        // the limit and passes.
        return (long)width * height > MaxPdfImagePixels;
    }

    public static bool TryBeginPdfImage(ref int attempts, ref long decodedBytes, int width, int height, int declaredBytes)
    {
        // The attempt is counted before any check, so declined images also use up the 80 attempts.
        attempts++;
        if (attempts > MaxPdfImageAttempts) return false;
        if (PdfImageTooLarge(width, height, declaredBytes)) return false;
        // Multiplied in long. For example, 4096×2048×4 is exactly 32 MiB, which passes only while
        // nothing has been decoded yet. This reserves nothing, so AccountDecodedPdfImage must
        // record the real size.
        var rgbaBytes = (long)width * height * 4;
        if (rgbaBytes > MaxPdfDecodedImageBytes || decodedBytes > MaxPdfDecodedImageBytes - rgbaBytes)
            return false;
        return true;
    }

    public static void AccountDecodedPdfImage(ref long decodedBytes, int length)
    {
        if (length <= 0) return;
        if (length > MaxPdfDecodedImageBytes || decodedBytes > MaxPdfDecodedImageBytes - length)
        {
            // Saturates at the cap instead of throwing, so every later TryBeginPdfImage for a
            // positive size returns false.
            decodedBytes = MaxPdfDecodedImageBytes;
            return;
        }
        decodedBytes += length;
    }

    // -- ZIP ------------------------------------------------------------------

    public static void EnsureZipEntryCount(int count)
    {
        if (count > 2000) throw Exceeded();
    }

    public static void AddUncompressed(ref long total, long bytes)
    {
        if (bytes <= 0) return;
        if (bytes > 80L * 1024 * 1024 || total > 80L * 1024 * 1024 - bytes)
            throw Exceeded();
        total += bytes;
    }

    /// <summary>
    /// Bounded whole-archive pass: enforces the entry-count cap and Zip-Slip
    /// names before any importer touches a part, then drains every part through
    /// a bounded reader so the cumulative uncompressed budget reflects what the
    /// importer actually decompressed — not just the advisory central-directory
    /// figure, which can understate crafted data. Each part must stay within
    /// what its declared length plus the remaining budget allow.
    /// </summary>
    public static void EnsureZipBudgets(byte[] bytes)
    {
        using var ms = new MemoryStream(bytes, writable: false);
        using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
        EnsureZipEntryCount(zip.Entries.Count);
        var total = 0L;
        foreach (var entry in zip.Entries)
        {
            // Backslashes are normalised first so that "..\" segments are caught as well as "../".
            var name = entry.FullName.Replace('\\', '/');
            // Entries with an empty Name are directories and carry no data.
            if (string.IsNullOrEmpty(entry.Name)) continue;
            if (name.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(name))
                throw new InvalidDataException("zip slip");
            // A negative Length is treated as zero. The declared size is booked up front, and
            // DrainBounded books only bytes beyond it. Each part therefore costs the larger of its
            // declared and actual sizes.
            var declared = entry.Length > 0 ? entry.Length : 0L;
            AddUncompressed(ref total, declared);
            DrainBounded(entry, ref total);
        }
    }

    /// <summary>
    /// Drains one ZIP part through a bounded reader, advancing the cumulative
    /// uncompressed budget by exactly the bytes actually decompressed. Growth
    /// tolerated up to the declared Length is the overshoot any honest part
    /// gets; going past that is booked against the remaining budget through
    /// AddUncompressed, so a forged or understated Length cannot let a part
    /// decompress invisibly past the cap. Bytes are discarded.
    /// </summary>
    public static void DrainBounded(ZipArchiveEntry entry, ref long uncompressed) =>
        CopyBounded(entry, ref uncompressed, null);

    /// <summary>
    /// The read-side twin: same bounded decompression with the same growth
    /// accounting, keeping the bytes for callers that parse the part's content
    /// afterwards.
    /// </summary>
    public static byte[] ReadBoundedBytes(ZipArchiveEntry entry, ref long uncompressed)
    {
        using var drained = new MemoryStream();
        CopyBounded(entry, ref uncompressed, drained);
        return drained.ToArray();
    }

    public static string ReadBoundedText(ZipArchiveEntry entry, ref long uncompressed) =>
        System.Text.Encoding.UTF8.GetString(ReadBoundedBytes(entry, ref uncompressed));

    private static void CopyBounded(ZipArchiveEntry entry, ref long uncompressed, Stream? destination)
    {
        var declared = entry.Length > 0 ? entry.Length : 0L;
        using var stream = entry.Open();
        var buffer = new byte[8192];
        int read;
        long drained = 0, booked = 0;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            drained += read;
            // booked tracks overshoot already charged, so each excess byte is counted once. With
            // 1,000 declared, reading 8,192 charges 7,192, and reading 16,384 charges 8,192 more.
            var overshoot = drained > declared ? drained - declared : 0L;
            if (overshoot > booked)
            {
                AddUncompressed(ref uncompressed, overshoot - booked);
                booked = overshoot;
            }
            // The write happens after the budget check, so a chunk that breaks the budget is never
            // kept.
            destination?.Write(buffer, 0, read);
        }
    }
}

internal sealed class ImportTooComplexException : Exception
{
    public ImportTooComplexException() : base("too complex") { }
}
