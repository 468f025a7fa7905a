/*
 * Turns a local library snapshot into checked publication content, then builds EPUB, DOCX, PDF or
 * a zip pack from it. CaptureAsync asks the library for a snapshot. Content checks fonts, style,
 * licences, chapter numbering and images, and throws InvalidDataException at the first problem it
 * finds. BuildContentAsync renders the chosen format and sends print HTML through the print
 * delegate to get the PDF. ExportContentAsync writes the bytes to a temporary file beside the
 * target. It moves that file over the target only after checking again that the link-resolved
 * destination has not changed and lies outside the library folder.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Belretor.Core.Library;
using Belretor.Domain;
using Belretor.Domain.Entities;

namespace Belretor.Desktop.Publishing;

/// <summary>Reads one local library book, validates its settings, fonts and original files, and exports ready files.</summary>
public sealed class LocalPublicationService(
    ILocalLibrary library,
    Func<string, IReadOnlyList<BookStyleFontFile>, CancellationToken, Task<byte[]>>? print = null)
{
    /// <summary>
    /// Shared by style parsing, chapter metadata parsing and the pack manifest; the web defaults
    /// give camelCase names and case-insensitive reading.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// When the constructor gets no delegate, each PDF render creates a new BundledPrintRenderer.
    /// </summary>
    private readonly Func<string, IReadOnlyList<BookStyleFontFile>, CancellationToken, Task<byte[]>> print =
        print ?? ((html, fonts, token) => new BundledPrintRenderer().RenderAsync(html, fonts, token));

    /// <summary>
    /// One entry from ChapterMetadataJson; a null Number lets the running counter assign the
    /// number.
    /// </summary>
    private sealed record ChapterMetadata(int? Number, string Kind);

    /// <summary>
    /// If the JSON is the literal null, a default style is used; in every case the style's BookId
    /// is replaced by the given id.
    /// </summary>
    public static BookStyle Style(LocalPublishingSettings settings, Guid bookId) =>
        (JsonSerializer.Deserialize<BookStyle>(settings.StyleJson, Json) ?? new BookStyle()) with { BookId = bookId };

    public async Task<PublicationContent> CaptureAsync(Guid bookId, CancellationToken token = default) =>
        Content(await library.CapturePublicationAsync(bookId, token));

    public static PublicationContent Content(LocalPublicationSnapshot snapshot)
    {
        var style = Style(snapshot.Settings, snapshot.Book.Id);
        // Faces are grouped by family (ignoring case), weight and italic flag. A group may hold
        // copies only if their bytes and licence text match exactly, so two identical copies
        // collapse to one, while copies that differ stop the export.
        var fonts = snapshot.Fonts
            .GroupBy(f => f.Family, StringComparer.OrdinalIgnoreCase)
            .SelectMany(family => family.GroupBy(f => (f.Weight, f.Italic))
                .Select(group =>
                {
                    var first = group.First();
                    var bytes = first.Bytes;
                    if (group.Skip(1).Any(other =>
                        !bytes.AsSpan().SequenceEqual(other.Bytes) ||
                        !string.Equals(first.LicenceText, other.LicenceText, StringComparison.Ordinal)))
                    {
                        throw new InvalidDataException(
                            $"More than one font version or original notice is stored for ‘{first.Family}’ ({first.Weight}{(first.Italic ? " italic" : "")}). Replace the duplicate faces with one permitted version before exporting.");
                    }
                    return first;
                }))
            .ToArray();
        // Validate returns an error message, or null when the style is acceptable.
        var validation = BookStyleRules.Validate(style, fonts.Select(f => f.Family));
        if (validation is not null) throw new InvalidDataException(validation);

        // Every family the style uses must be built in (BookStyleFonts.All) or uploaded to this
        // book.
        foreach (var family in BookStyleElements.FamiliesUsed(style))
        {
            if (!BookStyleFonts.All.Contains(family) &&
                !fonts.Any(f => f.Family.Equals(family, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException($"Add the font ‘{family}’ to this book before exporting.");
        }
        // payload[i] comes from fonts[i], so the loop below can pair each licence with its packed
        // file name by index.
        var payload = fonts.Select(f => new BookStyleFontFile(f.Family, f.Weight, f.Italic, f.Bytes, f.Format)).ToArray();
        var licences = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 0; i < fonts.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(fonts[i].LicenceText))
                throw new InvalidDataException($"Add the original licence for ‘{fonts[i].Family}’ before exporting.");
            licences[BookStyleSheet.PackFileName(payload[i])] = fonts[i].LicenceText;
        }

        // Keys are either a chapter id or a zero-based position string; a missing or null document
        // gives an empty map.
        var metadata = JsonSerializer.Deserialize<Dictionary<string, ChapterMetadata>>(snapshot.Settings.ChapterMetadataJson, Json)
            ?? [];
        // Kept as long so the counter can pass int.MaxValue without wrapping; the overflow is
        // reported only when an automatic number would actually be used.
        long nextNumber = 1;
        var chapters = snapshot.Chapters.OrderBy(c => c.SortOrder).Select((chapter, index) =>
        {
            // Metadata stored under the chapter id wins; the position key is only a fallback.
            metadata.TryGetValue(chapter.Id.ToString(), out var item);
            item ??= metadata.GetValueOrDefault(index.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // An explicit kind wins; otherwise the kind is inferred from the title and the 1-based
            // position.
            var kind = item?.Kind ?? ChapterKinds.Infer(chapter.Title, index + 1);
            var number = item?.Number;
            // Only kinds that print a number move the counter, and an explicit number restarts it:
            // numbers null, 5, null become 1, 5, 6. Other kinds keep any stored number, but their
            // print flag is false.
            if (ChapterKinds.PrintsNumber(kind))
            {
                if (number is null && nextNumber > int.MaxValue)
                    throw new InvalidDataException(
                        "The automatic chapter number is too large. Set a lower chapter number before exporting.");
                number ??= (int)nextNumber;
                // The addition is done in long, so an explicit int.MaxValue makes the counter
                // int.MaxValue + 1 and the next automatic number throws instead of wrapping.
                nextNumber = number.Value + (long)1;
            }
            return new StyledChapter(
                index + 1, chapter.Title, chapter.BodyMarkdown, number, ChapterKinds.PrintsNumber(kind), kind);
        }).ToArray();

        // The snapshot's cover comes first; otherwise the first image whose key starts with
        // "cover/" is used, and the result is null when no key matches.
        var coverBytes = snapshot.Cover
            ?? snapshot.Images
                .FirstOrDefault(p => p.Key.StartsWith("cover/", StringComparison.Ordinal)).Value;

        // ImageType throws on bytes it does not recognise, so one damaged cover or image stops the
        // whole capture.
        return new PublicationContent
        {
            Style = style,
            Title = snapshot.Book.Title,
            Subtitle = snapshot.Settings.Subtitle,
            AuthorName = snapshot.Settings.AuthorName,
            Language = snapshot.Settings.Language,
            FrontMatterMarkdown = snapshot.Settings.FrontMatterMarkdown,
            BackMatterMarkdown = snapshot.Settings.BackMatterMarkdown,
            PrintFrontMatterMarkdown = snapshot.Settings.PrintFrontMatterMarkdown ?? "",
            PrintBackMatterMarkdown = snapshot.Settings.PrintBackMatterMarkdown ?? "",
            IncludeContents = snapshot.Settings.IncludeContents,
            PrintIncludeContents = snapshot.Settings.PrintIncludeContents,
            Chapters = chapters,
            Fonts = payload,
            FontLicences = licences,
            Cover = coverBytes is null ? null : new EpubCover(coverBytes, ImageType(coverBytes)),
            Images = snapshot.Images.ToDictionary(
                p => p.Key, p => new PublicationImage(p.Value, ImageType(p.Value)), StringComparer.Ordinal),
        };
    }

    public async Task<byte[]> BuildAsync(Guid bookId, string format, CancellationToken token = default)
    {
        var content = await CaptureAsync(bookId, token);
        return await BuildContentAsync(content, format, token);
    }

    public async Task<byte[]> BuildContentAsync(
        PublicationContent content, string format, CancellationToken token = default)
    {
        // Cancellation is checked before any build starts.
        token.ThrowIfCancellationRequested();
        // Format names ignore case; "zip" and "pack" are the same option.
        switch (format.ToLowerInvariant())
        {
            case "epub":
                // Task.Run moves the synchronous builder off the calling thread; the token can
                // only stop the task from starting, not halt a build already running.
                return await Task.Run(() => PublicationDocuments.BuildEpub(content), token);
            case "docx":
                return await Task.Run(() => PublicationDocuments.BuildDocx(content), token);
            case "pdf":
                var html = await Task.Run(() => PublicationDocuments.BuildPrintHtml(content), token);
                return await print(html, content.Fonts, token);
            case "zip":
            case "pack":
                // The pack builds all three formats one after another from the same content.
                var epub = await Task.Run(() => PublicationDocuments.BuildEpub(content), token);
                var docx = await Task.Run(() => PublicationDocuments.BuildDocx(content), token);
                var book = await Task.Run(() => PublicationDocuments.BuildPrintHtml(content), token);
                var pdf = await print(book, content.Fonts, token);
                token.ThrowIfCancellationRequested();
                using (var buffer = new MemoryStream())
                {
                    // leaveOpen keeps the buffer usable after the archive is disposed, and
                    // disposal writes the zip directory, so ToArray must run after this block
                    // ends.
                    using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                    {
                        Write(archive, "book.epub", epub); Write(archive, "book.pdf", pdf); Write(archive, "book.docx", docx);
                        // The manifest stores SHA-256 hashes of the style JSON, each chapter's
                        // Markdown and each font, not the content itself.
                        Write(archive, "publication.json", JsonSerializer.SerializeToUtf8Bytes(new
                        {
                            Version = 1, content.Title, content.AuthorName, content.Language,
                            StyleHash = Hash(JsonSerializer.SerializeToUtf8Bytes(content.Style, Json)),
                            Chapters = content.Chapters.Select(c => new
                                { c.SortOrder, c.Title, c.Number, c.Kind, Hash = Hash(Encoding.UTF8.GetBytes(c.BodyMarkdown)) }),
                            Fonts = content.Fonts.Select(f => new { f.Family, f.Weight, f.Italic, Hash = Hash(f.Bytes) }),
                        }, Json));
                    }
                    return buffer.ToArray();
                }
            default:
                throw new ArgumentException("Choose EPUB, PDF, DOCX or the export pack.", nameof(format));
        }
    }

    public async Task ExportAsync(Guid bookId, string format, string destination, CancellationToken token = default)
    {
        // Checking here lets a bad destination fail before the capture; ExportContentAsync checks
        // again.
        var target = ValidateDestination(destination);
        var content = await CaptureAsync(bookId, token);
        await ExportContentAsync(content, format, target, token);
    }

    public async Task ExportContentAsync(
        PublicationContent content, string format, string destination, CancellationToken token = default)
    {
        var target = ValidateDestination(destination);
        // The link-resolved path is kept so a link that changes during the build or write can be
        // detected.
        var originalPhysicalPath = Physical(target);
        var bytes = await BuildContentAsync(content, format, token);
        // The temporary name sits beside the target, so the final move stays in one folder; the
        // random suffix together with CreateNew never overwrites an existing file.
        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81_920, FileOptions.Asynchronous))
            {
                await stream.WriteAsync(bytes, token);
                await stream.FlushAsync(token);
                // flushToDisk pushes the operating system buffers to storage before the rename.
                stream.Flush(flushToDisk: true);
            }
            token.ThrowIfCancellationRequested();
            if (Physical(target) != originalPhysicalPath)
                throw new IOException("The export destination changed. Choose it again.");
            ValidateDestination(target);
            File.Move(temporary, target, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists; after a failure or
            // cancellation the partial file is deleted here.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Rejects the library folder and any path beneath it, comparing link-resolved paths; the
    /// comparison ignores case on macOS and Windows.
    /// </summary>
    private string ValidateDestination(string destination)
    {
        var target = Path.GetFullPath(destination);
        // Trimming the trailing separator and then adding one for the prefix test stops a sibling
        // such as "lib2" from counting as inside "lib".
        var libraryDir = Path.TrimEndingDirectorySeparator(Physical(library.DirectoryPath));
        // The link-resolved target path itself, not its parent folder.
        var parent = Physical(target);
        var comparison = OperatingSystem.IsMacOS() || OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        if (parent.Equals(libraryDir, comparison) ||
            parent.StartsWith(libraryDir + Path.DirectorySeparatorChar, comparison))
            throw new ArgumentException("Choose an export destination outside the library folder.", nameof(destination));
        return target;
    }

    /// <summary>
    /// Walks the path one segment at a time from its root. Any segment that is a link is replaced
    /// by its final target, resolved recursively, and the remaining segments are added to it.
    /// Segments that do not exist are added as they are, and nesting deeper than 32 calls throws.
    /// </summary>
    private static string Physical(string path, int depth = 0)
    {
        if (depth > 32) throw new IOException("The export destination contains too many links.");
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full)!;
        var resolved = root;
        foreach (var part in full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            resolved = Path.Combine(resolved, part);
            // FileInfo is used for missing paths as well; their LinkTarget is null.
            var info = Directory.Exists(resolved) ? (FileSystemInfo)new DirectoryInfo(resolved) : new FileInfo(resolved);
            if (info.LinkTarget is not null)
            {
                // ResolveLinkTarget(true) follows a chain of links to its end; null means the link
                // is broken.
                var destination = info.ResolveLinkTarget(true)?.FullName
                    ?? throw new IOException("The export destination contains a broken link.");
                resolved = Physical(destination, depth + 1);
            }
        }
        return resolved;
    }

    /// <summary>
    /// The type is detected only from the leading bytes; arrays shorter than a signature fall
    /// through to the exception.
    /// </summary>
    public static string ImageType(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        var span = bytes.AsSpan();
        if (span.StartsWith(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) return "image/png";
        if (span.StartsWith(new byte[] { 255, 216, 255 })) return "image/jpeg";
        if (span.StartsWith("GIF87a"u8) || span.StartsWith("GIF89a"u8)) return "image/gif";
        // A WebP file needs "RIFF" at offset 0 and "WEBP" at offset 8; the length check protects
        // the slice.
        if (span.Length >= 12 && span[..4].SequenceEqual("RIFF"u8) && span.Slice(8, 4).SequenceEqual("WEBP"u8))
            return "image/webp";
        throw new InvalidDataException(
            "A publication image has an unsupported or damaged format. Replace it with a PNG, JPEG, GIF or WebP image before exporting.");
    }

    /// <summary>
    /// Gives 64 lowercase hex characters.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
    /// <summary>
    /// Each entry stream is disposed before the next entry is created, because a ZipArchive in
    /// Create mode allows only one open entry.
    /// </summary>
    private static void Write(ZipArchive archive, string name, byte[] bytes)
    {
        using var stream = archive.CreateEntry(name).Open();
        stream.Write(bytes);
    }
}
