/*
 * Keeps chapter history and book-level extras in the local SQLite library. It splits chapters,
 * lists and restores revisions, keeps passages on a per-book bench, and stores series guidance.
 * Each public method runs its work through Within and checks the caller's expected revision and
 * content hash before changing a chapter. A chapter split writes its changes as save intents
 * inside one transaction and rereads the chapters only after RecoverPending. Private helpers
 * validate publication images and font embedding rights, guard cloud sync, and map rows for
 * Dapper.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using Dapper;
using Belretor.Core.Cloud;
using Belretor.Core.Library;
using Microsoft.Data.Sqlite;

namespace Belretor.Persistence.Sqlite;

public sealed partial class LocalLibrary
{
    /// <summary>
    /// The column aliases match the property names of RevisionRow, so Dapper can map rows without a
    /// custom mapper.
    /// </summary>
    private const string RevisionSelect = "SELECT id Id,chapter_id ChapterId,revision Revision,title Title,body_markdown BodyMarkdown,source Source,created_at CreatedAt FROM chapter_revisions";
    /// <summary>
    /// Writes no byte-order mark and throws on invalid bytes instead of silently replacing them.
    /// </summary>
    private static readonly UTF8Encoding ImportUtf8 = new(false, true);

    /// <summary>Ends the chapter before its break and moves the text after it into a new chapter that follows it.</summary>
    public Task<LocalChapterSplitResult> SplitChapterAsync(LocalChapterSplit split, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(split);
        ArgumentNullException.ThrowIfNull(split.BreakMarkdown);
        if (split.NewTitle is not null) ValidateTitle(split.NewTitle);
        return Within(() =>
        {
            var current = ReadCurrent(split.ChapterId.ToString());
            // A stale revision or hash returns a Conflict result with the current chapter, and
            // nothing is written.
            if (current.Revision != split.ExpectedRevision || current.ContentHash != split.ExpectedContentHash)
                return new LocalChapterSplitResult(LocalSaveStatus.Conflict, current, null);
            var body = current.BodyMarkdown;
            // The break must still sit exactly at BreakOffset. With body "abc***def", break "***"
            // and offset 3, the check passes. The first chapter keeps "abc", the new one gets
            // "def", and the break itself is dropped.
            if (split.BreakOffset < 0 || split.BreakOffset > body.Length - split.BreakMarkdown.Length
                || !body.AsSpan(split.BreakOffset).StartsWith(split.BreakMarkdown, StringComparison.Ordinal))
                throw new ArgumentException("The chapter break is no longer at that position.", nameof(split));
            var nextId = Guid.NewGuid().ToString();
            // When no new title is given, the new chapter takes the current chapter's title.
            var title = split.NewTitle ?? current.Title;
            using (var tx = db.BeginTransaction())
            {
                // Shifting every later chapter down by one frees the slot at SortOrder+1 for the
                // new chapter. Without this step, two chapters would share that sort order.
                db.Execute("UPDATE chapters SET sort_order=sort_order+1 WHERE book_id=@book AND sort_order>@sort",
                    new { book = current.BookId.ToString(), sort = current.SortOrder }, tx);
                // The new chapter starts at revision 0 with the hash of empty text and a word
                // count of 0. Its body then arrives through the save intent below.
                db.Execute("INSERT INTO chapters(id,book_id,title,sort_order,revision,content_hash,word_count) VALUES(@id,@book,@title,@sort,0,@hash,0)",
                    new { id = nextId, book = current.BookId.ToString(), title, sort = current.SortOrder + 1, hash = LibraryFiles.Hash("") }, tx);
                // Both intents are written in the same transaction as the row changes, so either
                // all of them commit or none do.
                InsertIntent(current, current.Title, body[..split.BreakOffset], "save", true, tx);
                InsertIntent(FindChapter(nextId).Model(""), title, body[(split.BreakOffset + split.BreakMarkdown.Length)..], "save", false, tx);
                tx.Commit();
            }
            // RecoverPending runs after the commit. The result rereads both chapters only after
            // that call.
            RecoverPending();
            return new LocalChapterSplitResult(LocalSaveStatus.Saved, ReadCurrent(current.Id.ToString()), ReadCurrent(nextId));
        }, cancellationToken);
    }

    public Task<IReadOnlyList<LocalChapterRevision>> ListRevisionsAsync(Guid chapterId, CancellationToken cancellationToken = default) =>
        Within<IReadOnlyList<LocalChapterRevision>>(() =>
        {
            FindChapter(chapterId.ToString());
            // The newest revision comes first. For rows with equal revision numbers, rowid puts
            // the later insert first.
            return db.Query<RevisionRow>(RevisionSelect + " WHERE chapter_id=@chapter ORDER BY revision DESC,rowid DESC",
                new { chapter = chapterId.ToString() }).Select(row => row.Model()).ToArray();
        }, cancellationToken);

    /// <summary>Saves an earlier version as the next revision; a stale expected revision gives a conflict.</summary>
    public Task<LocalSaveResult> RestoreRevisionAsync(Guid chapterId, Guid revisionId, long expectedRevision,
        CancellationToken cancellationToken = default) =>
        Within(() =>
        {
            // The revision is looked up together with its chapter id, so a revision id from
            // another chapter is rejected.
            var revision = db.QuerySingleOrDefault<RevisionRow>(RevisionSelect + " WHERE id=@id AND chapter_id=@chapter",
                new { id = revisionId.ToString(), chapter = chapterId.ToString() })?.Model()
                ?? throw new InvalidDataException("That revision is not in this chapter's history.");
            var current = ReadCurrent(chapterId.ToString());
            // The current hash is passed as the expected hash, so only expectedRevision guards
            // against a stale restore. The old title and body are saved with source "restore".
            return SaveDraft(new LocalChapterDraft(chapterId, expectedRevision, current.ContentHash, revision.Title, revision.BodyMarkdown, "restore"));
        }, cancellationToken);

    /// <summary>Copies a passage of the saved chapter to the book's bench; the chapter itself is unchanged.</summary>
    public Task<LocalSavedPassage> KeepSavedPassageAsync(Guid chapterId, long expectedRevision, string expectedContentHash,
        int startOffset, int length, CancellationToken cancellationToken = default) =>
        Within(() =>
        {
            var current = ReadCurrent(chapterId.ToString());
            // A stale selection throws instead of returning a conflict result, because the offsets
            // would point into different text.
            if (current.Revision != expectedRevision || current.ContentHash != expectedContentHash)
                throw new InvalidDataException("The chapter changed. Select the passage again; nothing was saved.");
            // The passage must lie fully inside the body. For a body of length 10, start 7 with
            // length 3 passes, but start 8 with length 3 is rejected.
            if (length < 1 || startOffset < 0 || startOffset > current.BodyMarkdown.Length - length)
                throw new ArgumentOutOfRangeException(nameof(length), "Select text inside the chapter.");
            var passage = new LocalSavedPassage(Guid.NewGuid(), current.BookId, current.Id, current.Title, current.Revision,
                current.ContentHash, startOffset, current.BodyMarkdown.Substring(startOffset, length), DateTimeOffset.UtcNow);
            // CreatedAt is stored in round-trip format from UtcNow. For rows written here, sorting
            // the text sorts by time.
            db.Execute("INSERT INTO darlings(id,book_id,source_chapter_id,source_chapter_title,source_revision,source_content_hash,start_offset,body_markdown,created_at)\n" +
                "VALUES(@id,@book,@chapter,@SourceChapterTitle,@SourceRevision,@SourceContentHash,@StartOffset,@BodyMarkdown,@created)",
                new { id = passage.Id.ToString(), book = passage.BookId.ToString(), chapter = passage.SourceChapterId.ToString(), passage.SourceChapterTitle,
                    passage.SourceRevision, passage.SourceContentHash, passage.StartOffset, passage.BodyMarkdown, created = passage.CreatedAt.ToString("O") });
            return passage;
        }, cancellationToken);

    public Task<IReadOnlyList<LocalSavedPassage>> ListSavedPassagesAsync(Guid bookId, CancellationToken cancellationToken = default) =>
        Within<IReadOnlyList<LocalSavedPassage>>(() =>
        {
            RequireBook(bookId);
            // The newest passage comes first; id settles ties in created_at.
            return db.Query<SavedPassageRow>("SELECT id Id,book_id BookId,source_chapter_id SourceChapterId,source_chapter_title SourceChapterTitle,source_revision SourceRevision," +
                "source_content_hash SourceContentHash,start_offset StartOffset,body_markdown BodyMarkdown,created_at CreatedAt FROM darlings WHERE book_id=@book ORDER BY created_at DESC,id",
                new { book = bookId.ToString() }).Select(row => row.Model()).ToArray();
        }, cancellationToken);

    /// <summary>A series without saved guidance has empty guidance at revision 0.</summary>
    public Task<LocalSeriesGuidance?> GetSeriesGuidanceAsync(Guid seriesId, CancellationToken cancellationToken = default) =>
        Within<LocalSeriesGuidance?>(() =>
        {
            RequireReferenceSeries(seriesId);
            return FindContinuity<LocalSeriesGuidance>("series-guidance", seriesId) ?? new LocalSeriesGuidance(seriesId, seriesId, "");
        }, cancellationToken);

    public Task<LocalSeriesGuidance> SaveSeriesGuidanceAsync(LocalSeriesGuidance guidance, CancellationToken cancellationToken = default) =>
        Within(() =>
        {
            RequireReferenceSeries(guidance.SeriesId);
            // The guidance is stored in its own transaction, and the stored value is returned only
            // after the commit.
            using var tx = db.BeginTransaction();
            var stored = StoreContinuity(guidance, tx);
            tx.Commit();
            return stored;
        }, cancellationToken);

    public Task<LocalContinuityProposal?> ReconsiderContinuityProposalAsync(Guid proposalId, CancellationToken cancellationToken = default) =>
        Within<LocalContinuityProposal?>(() => ReconsiderContinuityProposal(proposalId), cancellationToken);

    /// <summary>Takes a verified backup beside the library folder before migrating its schema.</summary>
    private async Task UpgradeSchemaAsync(int fromVersion, CancellationToken cancellationToken)
    {
        // The backup goes into the library folder's parent. For a folder named "Library" upgrading
        // from version 3, the file is "Library-before-upgrade-v3-" plus a UTC timestamp and
        // ".zip".
        var backup = Path.Combine(Path.GetDirectoryName(DirectoryPath)!,
            $"{Path.GetFileName(DirectoryPath)}-before-upgrade-v{fromVersion}-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}.zip");
        // The export is awaited before the schema changes. If it throws, the upgrade does not run.
        await ExportBackupAsync(backup, cancellationToken).ConfigureAwait(false);
        await Within(() => { LibrarySchema.Upgrade(db, fromVersion, ProjectLegacyConversations); return true; }, cancellationToken).ConfigureAwait(false);
        // The path is recorded only after the upgrade succeeds.
        UpgradeBackupPath = backup;
    }

    /// <summary>
    /// Each revision row gets a fresh random id and the current time from Now().
    /// </summary>
    private void InsertRevision(string chapterId, long revision, string title, string body, string source, SqliteTransaction transaction) =>
        db.Execute("INSERT INTO chapter_revisions(id,chapter_id,revision,title,body_markdown,source,created_at) VALUES(@id,@chapterId,@revision,@title,@body,@source,@now)",
            new { id = Guid.NewGuid().ToString(), chapterId, revision, title, body, source, now = Now() }, transaction);

    /// <summary>
    /// The record key joins kind and id with a slash, for example "series/" followed by the Guid.
    /// The value is serialised as JSON.
    /// </summary>
    private static void Upsert<T>(string kind, Guid id, T value, List<CloudSyncRecord> records) =>
        records.Add(CloudSyncRecord.Create(kind + "/" + id, kind, JsonSerializer.Serialize(value)));

    /// <summary>Cloud protocol 1 carries no publication settings, fonts or images; refuse rather than drop them.</summary>
    private void EnsurePublishingCloudSupported()
    {
        // The table check comes first, so a schema without publishing_settings skips the count
        // query. Any row across the three publishing tables then blocks the sync.
        if (db.ExecuteScalar<int>("SELECT count(*) FROM sqlite_master WHERE type='table' AND name='publishing_settings'") == 1
            && db.ExecuteScalar<long>("SELECT (SELECT count(*) FROM publishing_settings)+(SELECT count(*) FROM publishing_fonts)+(SELECT count(*) FROM publishing_images)") > 0)
            throw new InvalidDataException("Cloud sync cannot carry publication settings, fonts or images yet. Nothing was synced or changed.");
    }

    private static InvalidDataException Collision() =>
        new("A different publication reference already uses this content fingerprint. Keep the library and restore a backup before saving it again.");

    private static LocalPublishingImage ValidatePublishingImage(LocalPublishingImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        ValidatePublishingText(image.Path, 1000);
        ValidatePublishingText(image.ContentType, 100);
        // The path must be relative and forward-slashed, with no control characters, colons or
        // backslashes. Empty, "." and ".." segments are also refused, so "a//b" and "../x" both
        // fail.
        if (image.Path.Any(char.IsControl) || image.Path.IndexOfAny(['\\', ':']) >= 0 || image.Path.Split('/').Any(part => part is "" or "." or ".."))
            throw new ArgumentException("Choose a publication image with a safe relative path.");
        var bytes = image.Bytes;
        var span = bytes.AsSpan();
        // The declared content type must match the file's leading signature bytes. WebP needs
        // "RIFF" at the start and "WEBP" at bytes 8 to 12, and SVG is accepted when its UTF-8 text
        // contains "<svg". Any other type does not match.
        var matches = image.ContentType switch
        {
            "image/png" => span.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47 }),
            "image/jpeg" => span.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF }),
            "image/gif" => span.StartsWith("GIF8"u8),
            "image/webp" => span.Length >= 12 && span.StartsWith("RIFF"u8) && span[8..12].SequenceEqual("WEBP"u8),
            "image/svg+xml" => Encoding.UTF8.GetString(bytes).Contains("<svg", StringComparison.Ordinal),
            _ => false
        };
        // Empty files, files over MaximumPublishingAssetBytes and content that does not match its
        // type all fail with the same message.
        if (bytes.Length == 0 || bytes.Length > MaximumPublishingAssetBytes || !matches)
            throw new ArgumentException("Choose a PNG, JPEG, GIF, WebP or SVG image whose content matches its type.");
        return image;
    }

    /// <summary>Rejects a TrueType or OpenType font whose OS/2 table restricts embedding.</summary>
    private static void ValidateSfntEmbedding(byte[] bytes)
    {
        var span = bytes.AsSpan();
        // The sfnt header stores the table count at offset 4. The table directory starts at offset
        // 12 with 16-byte records.
        int tables = BinaryPrimitives.ReadUInt16BigEndian(span[4..]);
        if (12 + tables * 16 > span.Length) throw new ArgumentException("The font table directory is invalid.");
        for (var i = 0; i < tables; i++)
        {
            // In each record, bytes 0 to 4 hold the tag, 8 to 12 the table offset and 12 to 16 its
            // length.
            var record = span.Slice(12 + i * 16, 16);
            if (!record[..4].SequenceEqual("OS/2"u8)) continue;
            long offset = BinaryPrimitives.ReadUInt32BigEndian(record[8..]), length = BinaryPrimitives.ReadUInt32BigEndian(record[12..]);
            if (length < 10 || offset + length > span.Length) throw new ArgumentException("The font OS/2 table is invalid.");
            // In the OS/2 table, the field at offset 8 is fsType. Its restricted-licence bit
            // forbids embedding.
            if ((BinaryPrimitives.ReadUInt16BigEndian(span[((int)offset + 8)..]) & 0x0002) != 0)
                throw new ArgumentException("This font's licence restricts embedding. Choose a font that permits embedding.");
            // Only the first OS/2 record is checked. A font with no OS/2 table at all is rejected
            // below.
            return;
        }
        throw new ArgumentException("The font has no OS/2 embedding permissions.");
    }

    /// <summary>The same proposed reference content, whatever its identity or decision.</summary>
    private static bool SameReferenceProposal(LocalReferenceProposal a, LocalReferenceProposal b) =>
        a.EntryType == b.EntryType && a.Title == b.Title && a.BodyMarkdown == b.BodyMarkdown && a.Aliases == b.Aliases
        && a.Quote == b.Quote && a.TargetId == b.TargetId;

    private sealed record SyncSeries(Guid Id, string Title, string Kind, int SortOrder);

    /// <summary>
    /// A Dapper row shape; its property names match the column aliases in the queries.
    /// </summary>
    private sealed class SeriesRow
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string Kind { get; set; } = "";
        public int SortOrder { get; set; }
    }

    private sealed class BibleRow
    {
        public string Id { get; set; } = "";
        public string SeriesId { get; set; } = "";
        public string EntryType { get; set; } = "";
        public string Title { get; set; } = "";
        public string BodyMarkdown { get; set; } = "";
        public string Aliases { get; set; } = "";
        public long Revision { get; set; }

        /// <summary>
        /// Guid.Parse throws on a malformed id string, so a bad row fails the read instead of
        /// mapping.
        /// </summary>
        public LocalBibleEntry Model() => new(Guid.Parse(Id), Guid.Parse(SeriesId), EntryType, Title, BodyMarkdown, Aliases, Revision);
    }

    /// <summary>
    /// Holds a chapter save in progress: the old revision, hash and body beside the new hash, body
    /// and title. FileExisted is a SQLite integer used as a flag.
    /// </summary>
    private sealed class SaveIntent
    {
        public string Id { get; set; } = "";
        public string ChapterId { get; set; } = "";
        public long OldRevision { get; set; }
        public string OldHash { get; set; } = "";
        public string OldBody { get; set; } = "";
        public string NewHash { get; set; } = "";
        public string NewBody { get; set; } = "";
        public string NewTitle { get; set; } = "";
        public string Source { get; set; } = "";
        public long FileExisted { get; set; }
    }
}
