/*
 * Restores a library after a cloud apply has to be undone, and rewrites the SQLite metadata to
 * match a list of cloud sync records. RollbackCloudApply compares the SHA-256 of each workspace
 * file with the bytes recorded before and after the apply. It writes back the earlier bytes
 * through a flush-then-move helper, copies locally edited files aside, and deletes files the apply
 * introduced. It then passes the journal's previous records to WriteCloudMetadata. That method
 * works inside one transaction: it deletes rows whose "kind/id" key is absent, upserts each record
 * kind, and commits only if SQLite's foreign key check finds nothing.
 */
using Dapper;
using Belretor.Core.Cloud;
using Belretor.Core.Library;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text.Json;

namespace Belretor.Persistence.Sqlite;

public sealed partial class LocalLibrary
{
    /// <summary>
    /// Undoes an apply recorded in a journal. Files are handled first, then the metadata is
    /// rewritten from the previous records, then every chapter is read again.
    /// </summary>
    void RollbackCloudApply(CloudApplyJournal journal)
    {
        // Both maps are keyed by workspace-relative path with ordinal comparison. A path listed
        // twice in one list makes ToDictionary throw before any file is touched.
        Dictionary<string, (CloudSyncRecord, string, byte[])> previous =
            SyncFiles(journal.Previous).ToDictionary(x => x.Item2, StringComparer.Ordinal);
        Dictionary<string, (CloudSyncRecord, string, byte[])> applied =
            SyncFiles(journal.Records).ToDictionary(x => x.Item2, StringComparer.Ordinal);
        foreach (CloudSyncRecord record in journal.Records) PreserveCloudConflict(record);
        foreach ((CloudSyncRecord kind, string relative, byte[] bytes) in previous.Values)
        {
            string path = files.PathFor(relative);
            // A missing file gives a null hash, which never equals a hex digest, so it always
            // falls through to the restore branch.
            string? current = File.Exists(path) ? FileHash(path) : null;
            // The file already holds its pre-apply bytes, so there is nothing to restore.
            if (current == ByteHash(bytes)) continue;
            // True only when the file still holds exactly what the apply wrote, meaning it has not
            // been edited since.
            bool changedApplied = applied.TryGetValue(relative, out (CloudSyncRecord, string, byte[] after) appliedFile)
                && current == ByteHash(appliedFile.after);
            // Restores the file when it is gone, still untouched since the apply, or not a
            // chapter. A chapter file whose content matches neither the previous bytes nor the
            // applied bytes is left as it is.
            if (current is null || changedApplied || kind.Kind != "chapter")
            {
                // A non-chapter file edited after the apply is copied into the conflicts folder
                // before it is overwritten, so that later edit survives.
                if (current is not null && !changedApplied) PreserveCloudBinary(path);
                WriteCloudRecoveryBytes(relative, bytes);
            }
        }
        // Paths that appear only in the applied set were created by the apply, so they are
        // removed.
        foreach ((CloudSyncRecord record, string relative, byte[] bytes) in applied.Values.Where(x => !previous.ContainsKey(x.Item2)))
        {
            string path = files.PathFor(relative);
            if (!File.Exists(path)) continue;
            // Content that differs from the applied bytes is work done after the apply, and it is
            // kept before the file is deleted.
            if (FileHash(path) != ByteHash(bytes))
            {
                // Even a newly created chapter may later receive local work.
                if (record.Kind == "chapter")
                    files.Conflict(Decode<SyncChapter>(record).Id, LibraryFiles.Read(path), "External cloud recovery", Guid.NewGuid().ToString());
                else PreserveCloudBinary(path);
            }
            // Runs whether or not the content changed; the copy made above is the only place later
            // edits remain.
            File.Delete(files.PathFor(relative));
        }
        // The metadata is rewritten only after the files hold their restored contents.
        WriteCloudMetadata(journal.Previous);
        foreach (ChapterRow row in ChapterRows()) ReadCurrent(row.Id);
    }
    void PreserveCloudBinary(string path)
    {
        // Builds an absolute path under .belretor/conflicts with a fresh GUID name. It then turns
        // that path back into one relative to DirectoryPath, because WriteCloudRecoveryBytes
        // expects a relative path.
        string relative = files.PathFor([".belretor", "conflicts", $"{Guid.NewGuid()}.bin"]);
        WriteCloudRecoveryBytes(Path.GetRelativePath(DirectoryPath, relative), File.ReadAllBytes(path));
    }
    /// <summary>
    /// Replaces a workspace file only after its bytes have been flushed beside it.
    /// </summary>
    void WriteCloudRecoveryBytes(string relative, byte[] bytes)
    {
        string path = files.PathFor(relative);
        // The target directory must exist before the temp file can be created inside it.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temp file sits in the same directory as the target and carries a new GUID, so two
        // writers never share a temp name.
        string temp = files.PathFor(relative + "." + Guid.NewGuid().ToString("N") + ".tmp");
        // If the write or the move throws, the finally block removes the leftover temp file. After
        // a successful move the temp name no longer exists, so nothing is deleted.
        try
        {
            // CreateNew throws if the name already exists rather than reusing another file.
            using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                // flushToDisk asks the operating system to persist the bytes to the device, not
                // only to empty the stream buffer, before the move replaces the target.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, path, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// For example, series S, book B and chapter C give "series/S/books/B/chapters/C.md".
    /// </summary>
    static string SyncChapterPath(SyncChapter chapter, SyncBook book) =>
        $"series/{book.SeriesId}/books/{book.Id}/chapters/{chapter.Id}.md";
    /// <summary>
    /// Gives the SHA-256 digest as 64 lowercase hex characters. Rollback compares file contents
    /// only through these strings.
    /// </summary>
    static string ByteHash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    /// <summary>
    /// Reads the whole file into memory before hashing it.
    /// </summary>
    static string FileHash(string path) => ByteHash(File.ReadAllBytes(path));
    /// <summary>
    /// A payload of JSON null deserializes to null and is turned into a JsonException. That and
    /// NotSupportedException are rethrown as InvalidDataException with the original as inner
    /// exception, while any other exception passes through.
    /// </summary>
    static T Decode<T>(CloudSyncRecord record)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(record.Payload)
                ?? throw new JsonException();
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        { throw new InvalidDataException("A cloud record has an invalid payload.", exception); }
    }
    /// <summary>
    /// Treats the records as the complete desired state. Each key has the form kind + "/" + id, as
    /// the deletes below test, and any row whose key is missing is deleted.
    /// </summary>
    void WriteCloudMetadata(IReadOnlyList<CloudSyncRecord> records)
    {
        HashSet<string> keys = records.Select(x => x.Key).ToHashSet(StringComparer.Ordinal);
        // The agent_turns table may be absent, so its presence is checked in sqlite_master.
        bool hasConversations = db.ExecuteScalar<int>(
            "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='agent_turns'") != 0;
        // Both schema checks throw before the transaction starts, so nothing has been changed when
        // they fail.
        if (!hasConversations && records.Any(x => x.Kind == "conversation")) throw new InvalidDataException(
            "This pending cloud journal contains conversations unsupported by its library schema. Keep this library and restore a compatible backup into a new folder.");
        if (!HasContinuitySchema() && records.Any(x => ContinuityRecords.IsKind(x.Kind)))
            throw new InvalidDataException("This pending cloud journal contains continuity unsupported by this schema. Update Belretor before reopening.");
        // Captured before the transaction so that each chapter and bible entry can be compared
        // with its stored row when its revision is worked out.
        Dictionary<string, ChapterRow> previous = ChapterRows().ToDictionary(x => x.Id);
        Dictionary<string, BibleRow> previousBible = db.Query<BibleRow>(
            "SELECT id Id,series_id SeriesId,entry_type EntryType,title Title,body_markdown BodyMarkdown,aliases Aliases,revision Revision FROM bible_entries")
            .ToDictionary(x => x.Id);
        // Disposing the transaction without Commit rolls it back. Any throw below, including
        // Decode failures or revision overflow, therefore leaves the database as it was.
        using var tx = db.BeginTransaction();
        PruneContinuityMetadata(keys, tx);
        if (hasConversations)
            foreach (string id in db.Query<string>("SELECT id FROM agent_turns", transaction: tx).Where(id => !keys.Contains("conversation/" + id)).ToArray())
                db.Execute("DELETE FROM agent_turns WHERE id=@id", new { id }, tx);
        // One query lists revisions, passages and bible entries, each with a literal label that
        // serves both as the key prefix and as the way to pick the table.
        foreach ((string id, string kind) in db.Query<(string, string)>(
            "SELECT id, 'revision' FROM chapter_revisions UNION ALL SELECT id, 'passage' FROM darlings UNION ALL SELECT id, 'bible' FROM bible_entries", transaction: tx))
            if (!keys.Contains(kind + "/" + id))
            {
                // The table name comes only from the three fixed labels, never from record data,
                // before it is put into the SQL text.
                string table = kind == "revision" ? "chapter_revisions" : kind == "passage" ? "darlings" : "bible_entries";
                db.Execute($"DELETE FROM {table} WHERE id=@id", new { id }, tx);
            }
        // A chapter missing from the records is deleted together with its save_intents and
        // change_outbox rows, and the chapter row goes last.
        foreach (ChapterRow old in previous.Values.Where(x => !keys.Contains("chapter/" + x.Id)))
            db.Execute("DELETE FROM save_intents WHERE chapter_id=@id; DELETE FROM change_outbox WHERE chapter_id=@id; DELETE FROM chapters WHERE id=@id", new { id = old.Id }, tx);
        // Parents are upserted before children: series, then books, then chapters, then the
        // entries that refer to them.
        foreach (CloudSyncRecord record in records.Where(x => x.Kind == "series"))
        {
            SyncSeries value = Decode<SyncSeries>(record);
            db.Execute("INSERT INTO series(id,title,kind,sort_order) VALUES(@id,@Title,@Kind,@SortOrder)\n" +
                "ON CONFLICT(id) DO UPDATE SET title=excluded.title,kind=excluded.kind,sort_order=excluded.sort_order",
                new { id = value.Id.ToString(), value.Title, value.Kind, value.SortOrder }, tx);
        }
        foreach (CloudSyncRecord record in records.Where(x => x.Kind == "book"))
        {
            SyncBook value = Decode<SyncBook>(record);
            db.Execute("INSERT INTO books(id,series_id,title,sort_order,cover_asset) VALUES(@id,@series,@Title,@SortOrder,@CoverAsset)\n" +
                "ON CONFLICT(id) DO UPDATE SET series_id=excluded.series_id,title=excluded.title,sort_order=excluded.sort_order,cover_asset=excluded.cover_asset",
                new { id = value.Id.ToString(), series = value.SeriesId.ToString(), value.Title, value.SortOrder, value.CoverAsset }, tx);
        }
        foreach (CloudSyncRecord record in records.Where(x => x.Kind == "chapter"))
        {
            SyncChapter value = Decode<SyncChapter>(record);
            string hash = LibraryFiles.Hash(value.BodyMarkdown);
            ChapterRow? old = previous.GetValueOrDefault(value.Id.ToString());
            bool changed = old is null || old.ContentHash != hash || old.Title != value.Title ||
                old.SortOrder != value.SortOrder || old.BookId != value.BookId.ToString();
            // For example, a stored revision of 4 with a changed body gives 5, and an unchanged
            // chapter keeps 4. checked makes an overflow throw and roll back the transaction.
            long revision = old is null ? 1 : changed ? checked(old.Revision + 1) : old.Revision;
            // A file restored from an older snapshot must not erase newer history.
            revision = Math.Max(revision, records.Where(x => x.Kind == "revision").Select(Decode<LocalChapterRevision>)
                .Where(x => x.ChapterId == value.Id).Select(x => x.Revision).DefaultIfEmpty(1).Max());
            db.Execute("INSERT INTO chapters(id,book_id,title,sort_order,revision,content_hash,word_count) VALUES(@id,@book,@Title,@SortOrder,@revision,@hash,@words)\n" +
                "ON CONFLICT(id) DO UPDATE SET book_id=excluded.book_id,title=excluded.title,sort_order=excluded.sort_order,revision=excluded.revision,content_hash=excluded.content_hash,word_count=excluded.word_count",
                new { id = value.Id.ToString(), book = value.BookId.ToString(), value.Title, value.SortOrder, revision, hash, words = Belretor.Domain.WordCounter.Count(value.BodyMarkdown) }, tx);
            // Only a changed chapter gets a 'cloud-applied' outbox row, and that row carries the
            // revision just stored.
            if (changed) db.Execute("INSERT INTO change_outbox(operation_id,chapter_id,revision,kind,created_at) VALUES(@id,@chapter,@revision,'cloud-applied',@now)",
                new { id = Guid.NewGuid().ToString(), chapter = value.Id.ToString(), revision, now = Now() }, tx);
        }
        foreach (CloudSyncRecord record in records.Where(x => x.Kind == "bible"))
        {
            SyncBible value = Decode<SyncBible>(record);
            BibleRow? old = previousBible.GetValueOrDefault(value.Id.ToString());
            // Every stored field is compared, so any difference raises the revision by one. Bible
            // entries get no outbox row.
            bool changed = old is null || old.SeriesId != value.SeriesId.ToString()
                || old.Title != value.Title || old.BodyMarkdown != value.BodyMarkdown
                || old.EntryType != value.EntryType || old.Aliases != value.Aliases;
            long revision = old is null ? 1 : changed ? checked(old.Revision + 1) : old.Revision;
            db.Execute("INSERT INTO bible_entries(id,series_id,entry_type,title,body_markdown,aliases,revision) VALUES(@id,@series,@EntryType,@Title,@BodyMarkdown,@Aliases,@revision)\n" +
                "ON CONFLICT(id) DO UPDATE SET series_id=excluded.series_id,entry_type=excluded.entry_type,title=excluded.title,body_markdown=excluded.body_markdown,aliases=excluded.aliases,revision=excluded.revision",
                new { id = value.Id.ToString(), series = value.SeriesId.ToString(), value.EntryType, value.Title,
                    value.BodyMarkdown, value.Aliases, revision }, tx);
        }
        foreach (CloudSyncRecord record in records.Where(x => x.Kind == "revision"))
        {
            LocalChapterRevision value = Decode<LocalChapterRevision>(record);
            // CreatedAt is stored in round-trip "O" format for both revisions and passages.
            db.Execute("INSERT INTO chapter_revisions(id,chapter_id,revision,title,body_markdown,source,created_at) VALUES(@id,@chapter,@Revision,@Title,@BodyMarkdown,@Source,@created)\n" +
                "ON CONFLICT(id) DO UPDATE SET chapter_id=excluded.chapter_id,revision=excluded.revision,title=excluded.title,body_markdown=excluded.body_markdown,source=excluded.source,created_at=excluded.created_at",
                new { id = value.Id.ToString(), chapter = value.ChapterId.ToString(), value.Revision, value.Title, value.BodyMarkdown,
                    value.Source, created = value.CreatedAt.ToString("O") }, tx);
        }
        foreach (CloudSyncRecord record in records.Where(x => x.Kind == "passage"))
        {
            LocalSavedPassage value = Decode<LocalSavedPassage>(record);
            db.Execute("INSERT INTO darlings(id,book_id,source_chapter_id,source_chapter_title,source_revision,source_content_hash,start_offset,body_markdown,created_at)\n" +
                "VALUES(@id,@book,@chapter,@SourceChapterTitle,@SourceRevision,@SourceContentHash,@StartOffset,@BodyMarkdown,@created)\n" +
                "ON CONFLICT(id) DO UPDATE SET book_id=excluded.book_id,source_chapter_id=excluded.source_chapter_id,source_chapter_title=excluded.source_chapter_title,source_revision=excluded.source_revision,source_content_hash=excluded.source_content_hash,start_offset=excluded.start_offset,body_markdown=excluded.body_markdown,created_at=excluded.created_at",
                new { id = value.Id.ToString(), book = value.BookId.ToString(), chapter = value.SourceChapterId.ToString(),
                    value.SourceChapterTitle, value.SourceRevision, value.SourceContentHash, value.StartOffset,
                    value.BodyMarkdown, created = value.CreatedAt.ToString("O") }, tx);
        }
        WriteContinuityMetadata(records, tx);
        // Books are deleted only after chapters have been removed or moved, and before series are
        // deleted.
        foreach (string id in db.Query<string>("SELECT id FROM books", transaction: tx).Where(id => !keys.Contains("book/" + id)).ToArray())
            db.Execute("DELETE FROM books WHERE id=@id", new { id }, tx);
        foreach (CloudSyncRecord record in records.Where(x => hasConversations && x.Kind == "conversation"))
        {
            LocalAgentTurn value = Decode<LocalAgentTurn>(record);
            string? current = db.ExecuteScalar<string>("SELECT payload FROM agent_turns WHERE id=@id", new { id = value.Id.ToString() }, tx);
            if (current is not null)
            {
                LocalAgentTurn before = ReadAgentTurn(current);
                // A stored turn still marked "running" is compared as if it were "interrupted". It
                // is left alone only when that form serializes to exactly the record's payload
                // text, so any difference in property order or spacing causes a rewrite.
                LocalAgentTurn expected = before.State == "running"
                    ? before with { State = "interrupted" } : before;
                if (JsonSerializer.Serialize(expected) == record.Payload) continue;
            }
            StoreAgentTurn(value, tx);
        }
        // Series are deleted last, once the books that referred to them are gone.
        foreach (string id in db.Query<string>("SELECT id FROM series", transaction: tx).Where(id => !keys.Contains("series/" + id)).ToArray())
            db.Execute("DELETE FROM series WHERE id=@id", new { id }, tx);
        if (db.Query("PRAGMA foreign_key_check", transaction: tx).Any())
            throw new InvalidDataException("Cloud application failed its reference check. The recovery journal has been preserved.");
        tx.Commit();
    }
}
