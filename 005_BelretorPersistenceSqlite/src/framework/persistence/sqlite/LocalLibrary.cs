/*
 * Handles a book's publishing assets (source images, fonts, one EPUB or PDF reference file kept on
 * disk, and JSON publishing settings) and gathers them with the chapters into a snapshot for
 * export. Each write first validates its input, confirms the book exists and, for images, checks
 * per-book limits. It then writes its rows and a change_outbox entry in one transaction, so the
 * outbox entry and the data commit together. Reads re-check each row's format_version and re-run
 * the same validators. They turn ArgumentException into InvalidDataException, so damaged stored
 * data is reported apart from bad caller input. Changed settings get a new numbered revision,
 * reference files are named by their SHA-256 hash, and capture checks the cover and chapter files
 * against their recorded hashes.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Security.Cryptography;
using Dapper;
using Microsoft.Data.Sqlite;
using Belretor.Core.Cloud;
using Belretor.Core.Library;

namespace Belretor.Persistence.Sqlite;

public sealed partial class LocalLibrary : ILocalLibrary, ILocalAgentLibrary, ILocalBookAnalysisLibrary, ICloudSyncLibrary, ILocalContinuityLibrary, ILocalConversationLibrary, IAsyncDisposable, ILocalKnowledgeLibrary, ILocalSeriesGuidanceLibrary, ILocalProposalQueueLibrary, ILocalAgentProposalLibrary, ILocalProposalReviewLibrary, ILocalDerivedChangeSource
{
	/// <summary>
	/// UTF-8 without a byte-order mark, used by ValidatePublishingText to measure field sizes in
	/// encoded bytes rather than in chars.
	/// </summary>
	private static readonly UTF8Encoding PublishingUtf8 = new(false);

	/// <summary>Saves an identified source image. A book may contain 512 images and 100 MB in total.</summary>
	public Task SavePublishingImageAsync(Guid bookId, LocalPublishingImage image, CancellationToken cancellationToken = default)
	{
		// Validation runs before Within and the method is not async, so a bad image throws from
		// the call itself instead of from the returned task.
		var captured = ValidatePublishingImage(image);
		return Within(() =>
		{
			FindPublishingBook(bookId);
			// Passing false selects the images table, its path column and the 512-image count
			// limit.
			CheckPublishingAssetLimits(bookId, captured.Path, captured.Bytes.Length, false);
			using var transaction = db.BeginTransaction();
			// Image store and outbox entry share the transaction, so neither persists unless
			// Commit is reached.
			StorePublishingImage(bookId, captured, transaction);
			PublishingOutbox(bookId, "publishing_image_saved", transaction);
			transaction.Commit();
			return true;
		}, cancellationToken);
	}

	/// <summary>Saves one EPUB or PDF (up to 20 MB) and its authoritative settings in a single revision.</summary>
	public Task SavePublishingReferenceAsync(Guid bookId, LocalImportSource source, CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		ArgumentNullException.ThrowIfNull(source);
		ArgumentException.ThrowIfNullOrWhiteSpace(source.FileName);
		// Rejecting any name that Path.GetFileName would shorten, plus backslash and colon on
		// every platform, keeps the name from carrying directory or drive parts.
		if (source.FileName.Length > 500 || source.FileName.Any(char.IsControl) || source.FileName != Path.GetFileName(source.FileName) || source.FileName.IndexOfAny(['\\', ':']) >= 0)
			throw new ArgumentException("Choose a publication reference with a valid filename.", nameof(source));
		var extension = Path.GetExtension(source.FileName).ToLowerInvariant();
		if (extension is not (".epub" or ".pdf")) throw new ArgumentException("Choose an EPUB or PDF publication reference.", nameof(source));
		ArgumentNullException.ThrowIfNull(source.Bytes);
		var length = source.Bytes.Length;
		// Zero-length files are refused, and the upper bound reuses the font size limit.
		if (length == 0 || length > MaximumPublishingFontBytes) throw new ArgumentException("The publication reference must be no larger than 20 MB.", nameof(source));
		var bytes = source.Bytes.ToArray();
		// A PDF must begin with the "%PDF-" header, and an EPUB with the ZIP local-file signature,
		// since EPUB is a ZIP container.
		if (extension == ".pdf"
			? !bytes.AsSpan().StartsWith("%PDF-"u8)
			: !bytes.AsSpan().StartsWith(new byte[] { 0x50, 0x4B, 0x03, 0x04 })) throw new ArgumentException("The publication reference does not match its EPUB or PDF file type.", nameof(source));
		// The lowercase hex SHA-256 becomes the stored file name, so identical bytes for the same
		// book map to one file.
		var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
		return Within(() =>
		{
			var book = FindPublishingBook(bookId);
			var key = Path.Combine("series", book.SeriesId.ToString(), "books", book.Id.ToString(), "publication-references", hash + extension);
			var path = files.PathFor(key);
			// An existing file is reused only if it matches byte for byte. A different length, a
			// short read, a differing block or extra trailing bytes all throw Collision().
			if (File.Exists(path))
			{
				using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
				if (stream.Length != bytes.Length) throw Collision();
				var buffer = new byte[8192];
				var offset = 0;
				while (offset < bytes.Length)
				{
					cancellationToken.ThrowIfCancellationRequested();
					var read = stream.Read(buffer, 0, Math.Min(buffer.Length, bytes.Length - offset));
					if (read == 0 || !buffer.AsSpan(0, read).SequenceEqual(bytes.AsSpan(offset, read)))
						throw Collision();
					offset += read;
				}
				if (stream.ReadByte() != -1) throw Collision();
			}
			else
			{
				Directory.CreateDirectory(files.PathFor(Path.GetDirectoryName(key)!));
				// The temporary file sits in the target directory, so the Move is a rename there,
				// and CreateNew refuses to reuse an existing name.
				var temporary = files.PathFor(Path.Combine(Path.GetDirectoryName(key)!, $"{Guid.NewGuid():N}.tmp"));
				try
				{
					using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
					{
						stream.Write(bytes);
						// Flush(true) pushes the bytes to disk before the file appears under its
						// final name.
						stream.Flush(true);
					}
					cancellationToken.ThrowIfCancellationRequested();
					// With overwrite false, the Move throws if another writer created the final
					// path first, and the finally block then removes the temporary file.
					File.Move(temporary, path, overwrite: false);
				}
				finally { if (File.Exists(temporary)) File.Delete(temporary); }
			}
			using var transaction = db.BeginTransaction();
			// Re-storing the current settings (defaults when no row exists) writes a revision only
			// if the serialized payload differs from the stored one.
			var current = ReadPublishingSettings(bookId);
			StorePublishingSettings(bookId, current, transaction);
			// The operation id is derived from the book, hash and extension rather than chosen at
			// random, so saving the same reference twice produces the same id and INSERT OR IGNORE
			// skips the row when it conflicts.
			var operation = SHA256.HashData(Encoding.UTF8.GetBytes($"publishing-reference:{book.Id}:{hash}{extension}"));
			db.Execute("""
INSERT OR IGNORE INTO change_outbox(operation_id,chapter_id,revision,kind,created_at,object_id)
VALUES(@operation,NULL,1,'publishing_reference_saved',@now,@id)
""", new { operation = new Guid(operation.AsSpan(0, 16)).ToString(), now = Now(), id = book.Id.ToString() }, transaction);
			transaction.Commit();
			return true;
		}, cancellationToken);
	}

	/// <summary>Captures a complete, immutable publication snapshot.</summary>
	public Task<LocalPublicationSnapshot> CapturePublicationAsync(Guid bookId, CancellationToken cancellationToken = default) =>
		Within(() =>
		{
			var book = FindPublishingBook(bookId);
			// Chapters come in sort_order then id order, and each row's content is loaded through
			// ReadCurrent, with a cancellation check per chapter.
			var chapters = db.Query<ChapterRow>("""
SELECT c.id Id,c.book_id BookId,b.series_id SeriesId,c.title Title,c.sort_order SortOrder,
       c.revision Revision,c.content_hash ContentHash,c.word_count WordCount
FROM chapters c JOIN books b ON b.id=c.book_id WHERE c.book_id=@id ORDER BY c.sort_order,c.id
""", new { id = bookId.ToString() }).Select(row => { cancellationToken.ThrowIfCancellationRequested(); return ReadCurrent(row.Id); }).ToArray();
			var settings = ReadPublishingSettings(bookId);
			var fonts = ReadPublishingFonts(bookId);
			// Images are keyed by their stored path with ordinal comparison, so paths differing
			// only in case stay distinct.
			var images = ReadPublishingImages(bookId).ToDictionary(x => x.Path, x => x.Bytes, StringComparer.Ordinal);
			byte[]? cover = null;
			if (book.CoverAsset is not null)
			{
				// A cover reference must be exactly 64 lowercase hex characters plus .png or .jpg,
				// which rules out any other file name under assets.
				if (!Regex.IsMatch(book.CoverAsset, @"\A[a-f0-9]{64}\.(png|jpg)\z")) throw new InvalidDataException("This book has an invalid publication cover reference.");
				var coverPath = files.PathFor("assets", book.CoverAsset);
				if (!File.Exists(coverPath) || new FileInfo(coverPath).Length > MaximumCoverBytes) throw new InvalidDataException("The publication cover is missing or too large. Choose the cover again before exporting.");
				cover = File.ReadAllBytes(coverPath);
				// The file name stem is the cover's SHA-256, so re-hashing the bytes detects a
				// cover replaced on disk since it was chosen.
				if (Convert.ToHexString(SHA256.HashData(cover)).ToLowerInvariant() != Path.GetFileNameWithoutExtension(book.CoverAsset)) throw new InvalidDataException("The publication cover changed outside Belretor. Choose the cover again before exporting.");
			}
			// Chapter files are re-hashed after everything else is read, so an edit made during
			// capture fails the export instead of mixing old and new text.
			foreach (var chapter in chapters)
			{
				cancellationToken.ThrowIfCancellationRequested();
				if (FileHash(ChapterPath(FindChapter(chapter.Id.ToString()))) != chapter.ContentHash)
					throw new InvalidDataException("A chapter changed while preparing the publication. Wait for the external editor to finish and export again.");
			}
			return new LocalPublicationSnapshot(book, chapters, settings, fonts, cover, images);
		}, cancellationToken);

	/// <summary>
	/// Maps the row through Model(), and turns a missing book into InvalidDataException.
	/// </summary>
	private LocalBook FindPublishingBook(Guid id) =>
		db.QuerySingleOrDefault<BookRow>("SELECT id Id,series_id SeriesId,title Title,sort_order SortOrder,cover_asset CoverAsset FROM books WHERE id=@id",
			new { id = id.ToString() })?.Model() ?? throw new InvalidDataException("This book is no longer in the library. Reload the library before exporting.");

	/// <summary>
	/// A book with no settings row gets a default LocalPublishingSettings. A stored JSON "null" is
	/// treated as damage through the JsonException thrown below.
	/// </summary>
	private LocalPublishingSettings ReadPublishingSettings(Guid bookId)
	{
		var row = db.QuerySingleOrDefault<PublishingSettingsRow>(
			"SELECT format_version FormatVersion,payload Payload FROM publishing_settings WHERE book_id=@id", new { id = bookId.ToString() });
		if (row is null) return new LocalPublishingSettings();
		RequirePublishingVersion(row.FormatVersion);
		try
		{
			var settings = JsonSerializer.Deserialize<LocalPublishingSettings>(row.Payload)
				?? throw new JsonException();
			ValidatePublishingSettings(settings);
			return settings;
		}
		catch (Exception e) when (e is JsonException or ArgumentException)
		{
			throw new InvalidDataException("The publication settings are damaged or unsupported. Restore a complete backup before exporting.", e);
		}
	}

	/// <summary>
	/// Fonts come back ordered by file name, and every stored font is fully revalidated, including
	/// its licence text and embedding check.
	/// </summary>
	private IReadOnlyList<LocalPublishingFont> ReadPublishingFonts(Guid bookId) =>
		Array.AsReadOnly(db.Query<PublishingFontRow>(
			"SELECT format_version FormatVersion,file_name FileName,family Family,weight Weight,italic Italic,format Format,\n    bytes Bytes,licence_text LicenceText,source Source FROM publishing_fonts WHERE book_id=@id ORDER BY file_name",
			new { id = bookId.ToString() }).Select(row =>
		{
			RequirePublishingVersion(row.FormatVersion);
			try { return ValidatePublishingFont(new LocalPublishingFont(row.FileName, row.Family, row.Weight, row.Italic, row.Format, row.Bytes, row.LicenceText, row.Source)); }
			catch (ArgumentException e) { throw new InvalidDataException("A publication font is damaged, restricted or missing its original notice. Replace it before exporting.", e); }
		}).ToArray());

	/// <summary>
	/// Images come back ordered by path and are revalidated before use.
	/// </summary>
	private IReadOnlyList<LocalPublishingImage> ReadPublishingImages(Guid bookId) =>
		Array.AsReadOnly(db.Query<PublishingImageRow>(
			"SELECT format_version FormatVersion,path Path,content_type ContentType,bytes Bytes FROM publishing_images WHERE book_id=@id ORDER BY path",
			new { id = bookId.ToString() }).Select(row =>
		{
			RequirePublishingVersion(row.FormatVersion);
			try { return ValidatePublishingImage(new LocalPublishingImage(row.Path, row.ContentType, row.Bytes)); }
			catch (ArgumentException e) { throw new InvalidDataException("A publication image is damaged or unsupported. Replace it before exporting.", e); }
		}).ToArray());

	/// <summary>
	/// Requires an exact match, so rows written with an older or newer format_version are both
	/// refused.
	/// </summary>
	private static void RequirePublishingVersion(int version)
	{ if (version != PublishingVersion) throw new InvalidDataException("This publication data version is unsupported. Update Belretor before exporting or editing it."); }

	private void StorePublishingSettings(Guid bookId, LocalPublishingSettings settings, SqliteTransaction transaction)
	{
		var id = bookId.ToString();
		// The early return compares serialized strings exactly, so saving unchanged settings adds
		// no revision and no outbox entry.
		var payload = JsonSerializer.Serialize(settings);
		var current = db.QuerySingleOrDefault<PublishingSettingsRow>("SELECT format_version FormatVersion,payload Payload FROM publishing_settings WHERE book_id=@id", new { id }, transaction);
		if (current is not null)
		{
			RequirePublishingVersion(current.FormatVersion);
			if (current.Payload == payload) return;
		}
		// The next revision follows the highest in the history table. With revisions 1 to 3 stored
		// it is 4, and with none COALESCE gives 0 and it is 1. checked throws instead of wrapping
		// at long.MaxValue.
		var revision = checked(db.ExecuteScalar<long>("SELECT COALESCE(MAX(revision),0) FROM publishing_settings_revisions WHERE book_id=@id", new { id }, transaction) + 1);
		// Upserts the current settings row and appends the same payload to the revision history
		// under a fresh id, all inside the caller's transaction.
		db.Execute("""
INSERT INTO publishing_settings(book_id,format_version,revision,payload) VALUES(@id,@version,@revision,@payload)
ON CONFLICT(book_id) DO UPDATE SET revision=excluded.revision,payload=excluded.payload;
INSERT INTO publishing_settings_revisions(id,book_id,revision,payload,created_at) VALUES(@operation,@id,@revision,@payload,@now);
""", new { id, version = PublishingVersion, revision, payload, operation = Guid.NewGuid().ToString(), now = Now() }, transaction);
		// The outbox entry carries the new revision number instead of the default 1.
		PublishingOutbox(bookId, "publishing_settings_saved", transaction, revision);
	}

	/// <summary>
	/// Upserts keyed on book and file name, so re-saving a font with the same name replaces its
	/// metadata and bytes.
	/// </summary>
	private void StorePublishingFont(Guid bookId, LocalPublishingFont font, SqliteTransaction transaction) =>
		db.Execute("""
INSERT INTO publishing_fonts(book_id,file_name,format_version,family,weight,italic,format,bytes,licence_text,source)
VALUES(@id,@FileName,@version,@Family,@Weight,@Italic,@Format,@Bytes,@LicenceText,@Source)
ON CONFLICT(book_id,file_name) DO UPDATE SET family=excluded.family,weight=excluded.weight,italic=excluded.italic,
    format=excluded.format,bytes=excluded.bytes,licence_text=excluded.licence_text,source=excluded.source;
""", new { id = bookId.ToString(), version = PublishingVersion, font.FileName, font.Family, font.Weight, font.Italic, font.Format, font.Bytes, font.LicenceText, font.Source }, transaction);

	/// <summary>
	/// Upserts keyed on book and path, so saving an image at an existing path replaces its content
	/// type and bytes.
	/// </summary>
	private void StorePublishingImage(Guid bookId, LocalPublishingImage image, SqliteTransaction transaction) =>
		db.Execute(
			"INSERT INTO publishing_images(book_id,path,format_version,content_type,bytes) VALUES(@id,@Path,@version,@ContentType,@Bytes)\nON CONFLICT(book_id,path) DO UPDATE SET content_type=excluded.content_type,bytes=excluded.bytes;",
			new { id = bookId.ToString(), version = PublishingVersion, image.Path, image.ContentType, image.Bytes }, transaction);

	/// <summary>
	/// Uses a random operation id, so each call adds its own outbox row, with no chapter and the
	/// book id as object id.
	/// </summary>
	private void PublishingOutbox(Guid bookId, string kind, SqliteTransaction transaction, long revision = 1) =>
		db.Execute("INSERT INTO change_outbox(operation_id,chapter_id,revision,kind,created_at,object_id) VALUES(@operation,NULL,@revision,@kind,@now,@id)",
			new { operation = Guid.NewGuid().ToString(), revision, kind, now = Now(), id = bookId.ToString() }, transaction);

	private void CheckPublishingAssetLimits(Guid bookId, string key, int length, bool font)
	{
		// Table and column names come only from these fixed literals, which is why they can be
		// interpolated into the SQL text.
		var table = font ? "publishing_fonts" : "publishing_images";
		var column = font ? "file_name" : "path";
		var first = new { id = bookId.ToString(), key };
		var currentVersion = db.ExecuteScalar<int?>($"SELECT format_version FROM {table} WHERE book_id=@id AND {column}=@key", first);
		// If the key already exists, its stored version must be supported before it may be
		// replaced.
		if (currentVersion is { } version) RequirePublishingVersion(version);
		// The total and count exclude the key being saved, so replacing an asset counts its new
		// size, not old plus new.
		var bytes = db.ExecuteScalar<long>($"SELECT COALESCE(SUM(length(bytes)),0) FROM {table} WHERE book_id=@id AND {column}<>@key", first);
		var count = db.ExecuteScalar<int>($"SELECT COUNT(*) FROM {table} WHERE book_id=@id AND {column}<>@key", first);
		// The byte cap is 104,857,600 bytes. For example, 99 MB of other images plus a new 2 MB
		// image exceeds it. With 512 other images any new path fails, while replacing one of 512
		// sees a count of 511 and passes.
		if (bytes + length > 100L * 1024 * 1024 || count >= (font ? 64 : 512)) throw new ArgumentException("This book has too many publication assets. Keep fonts and images within 100 MB per asset type.");
	}

	private static void ValidatePublishingSettings(LocalPublishingSettings settings)
	{
		ArgumentNullException.ThrowIfNull(settings);
		ValidatePublishingText(settings.AuthorName, 1000);
		ValidatePublishingText(settings.Subtitle, 1000);
		ValidatePublishingText(settings.FrontMatterMarkdown, 10 * 1024 * 1024);
		ValidatePublishingText(settings.BackMatterMarkdown, 10 * 1024 * 1024);
		// The print-specific front and back matter are optional and are checked only when present.
		if (settings.PrintFrontMatterMarkdown is not null) ValidatePublishingText(settings.PrintFrontMatterMarkdown, 10 * 1024 * 1024);
		if (settings.PrintBackMatterMarkdown is not null) ValidatePublishingText(settings.PrintBackMatterMarkdown, 10 * 1024 * 1024);
		ValidatePublishingText(settings.Language, 63);
		// The language must be a 2–8 letter primary tag followed by hyphenated 1–8 character
		// alphanumeric subtags: "en-GB" passes, while "e" and "en_GB" fail.
		if (!Regex.IsMatch(settings.Language, @"\A[a-zA-Z]{2,8}(?:-[a-zA-Z0-9]{1,8})*\z")) throw new ArgumentException("Choose a valid publication language, such as en-GB.");
		ValidatePublishingJson(settings.StyleJson);
		ValidatePublishingJson(settings.ChapterMetadataJson);
	}

	/// <summary>
	/// After the 1 MiB size check, the text must parse within 64 nesting levels to a JSON object,
	/// so "[]" or "42" is rejected.
	/// </summary>
	private static void ValidatePublishingJson(string json)
	{ ValidatePublishingText(json, 1024 * 1024); try { using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 64 }); if (document.RootElement.ValueKind != JsonValueKind.Object) throw new JsonException(); } catch (JsonException e) { throw new ArgumentException("Publication settings must contain a valid JSON object.", nameof(json), e); } }

	/// <summary>
	/// Sizes are counted in UTF-8 bytes, so "é" counts as 2. Null throws ArgumentNullException, and
	/// an embedded NUL is refused.
	/// </summary>
	private static void ValidatePublishingText(string text, int maximumBytes)
	{ ArgumentNullException.ThrowIfNull(text); if (PublishingUtf8.GetByteCount(text) > maximumBytes || text.Contains('\0')) throw new ArgumentException("A publication text field is too large or contains an invalid character."); }

	private static LocalPublishingFont ValidatePublishingFont(LocalPublishingFont font)
	{
		ArgumentNullException.ThrowIfNull(font);
		ValidatePublishingText(font.FileName, 200); ValidatePublishingText(font.Family, 200); ValidatePublishingText(font.LicenceText, 1024 * 1024); ValidatePublishingText(font.Source, 4000);
		// The file name must start with a letter or digit and end in a font extension, matched
		// case-insensitively, so "Font.TTF" is accepted here.
		if (!Regex.IsMatch(font.FileName, @"\A[A-Za-z0-9][A-Za-z0-9 ._-]*\.(?:ttf|otf|woff|woff2)\z", RegexOptions.IgnoreCase)
			|| string.IsNullOrWhiteSpace(font.Family) || font.Family.Any(char.IsControl) || font.Weight is < 1 or > 1000
			|| string.IsNullOrWhiteSpace(font.LicenceText) || string.IsNullOrWhiteSpace(font.Source)) throw new ArgumentException("Choose a safe font filename, family, weight and its original licence and source.");
		// The licence text must contain one of three recognised notice phrases: the OFL title,
		// "Apache License" together with "Version 2.0", or the MIT grant sentence.
		if (!font.LicenceText.Contains("SIL OPEN FONT LICENSE", StringComparison.OrdinalIgnoreCase)
			&& !(font.LicenceText.Contains("Apache License", StringComparison.OrdinalIgnoreCase) && font.LicenceText.Contains("Version 2.0", StringComparison.OrdinalIgnoreCase))
			&& !font.LicenceText.Contains("Permission is hereby granted, free of charge", StringComparison.OrdinalIgnoreCase))
			throw new ArgumentException("This font licence is unsupported. Choose a font supplied with its original OFL, Apache 2.0 or MIT notice.");
		var bytes = font.Bytes; if (bytes.Length < 12 || bytes.Length > MaximumPublishingFontBytes) throw new ArgumentException("Choose a complete font smaller than 20 MB.");
		// The format is detected from the leading signature: 00 01 00 00 for TrueType, "OTTO" for
		// OpenType, "wOFF" for WOFF and "wOF2" for WOFF2. Any other start leaves it empty and
		// fails below.
		var detected = bytes.AsSpan().StartsWith(new byte[] { 0x00, 0x01, 0x00, 0x00 }) ? "truetype" : bytes.AsSpan().StartsWith("OTTO"u8) ? "opentype" : bytes.AsSpan().StartsWith("wOFF"u8) ? "woff" : bytes.AsSpan().StartsWith("wOF2"u8) ? "woff2" : "";
		// "ttf" and "otf" are mapped to the detected names, and other values pass through
		// lowercased. A null Format stays null and can never match.
		var supplied = font.Format?.ToLowerInvariant() switch { "ttf" => "truetype", "otf" => "opentype", var value => value };
		var declaredExtension = Path.GetExtension(font.FileName).ToLowerInvariant();
		// Signature, declared format and extension must all agree. For example, WOFF2 bytes need
		// format "woff2" and a ".woff2" file name.
		if (detected == "" || detected != supplied || declaredExtension != (detected == "truetype" ? ".ttf" : detected == "opentype" ? ".otf" : "." + detected)) throw new ArgumentException("The font filename, format and font bytes must agree.");
		if (detected is "truetype" or "opentype") ValidateSfntEmbedding(bytes);
		else
		{
			// The minimum is 44 bytes for a WOFF header and 48 for WOFF2. The big-endian length at
			// offset 8 must equal the actual size, so a 30,000-byte file must store 30,000 there.
			var required = detected == "woff" ? 44 : 48;
			if (bytes.Length < required || System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(8, 4)) != (uint)bytes.Length)
				throw new ArgumentException("The compressed font header is invalid.");
		}
		return font;
	}
}
