/*
 * Keeps each chapter's database row in step with its markdown file, and gathers the library's
 * contents into keyed records for cloud sync. A save is first stored as a pending intent holding
 * the old and new text. RecoverPending replays those intents. Each one writes the file atomically
 * and then records the revision in one transaction, or keeps the submitted text as a conflict copy
 * when the file changed underneath. RecordChange advances a chapter's revision, queues an outbox
 * entry and trims autosave history. ReadSyncRecords exports rows, files and assets, while
 * WriteContinuityMetadata and PruneContinuityMetadata apply incoming continuity records.
 */
using System.Text.Json;
using Dapper;
using Belretor.Core.Cloud;
using Belretor.Core.Library;
using Microsoft.Data.Sqlite;

namespace Belretor.Persistence.Sqlite;

public sealed partial class LocalLibrary : ILocalAgentLibrary, ILocalBookAnalysisLibrary, ICloudSyncLibrary, ILocalContinuityLibrary, ILocalConversationLibrary, ILocalLibrary, IAsyncDisposable, ILocalDerivedChangeSource, ILocalKnowledgeLibrary, ILocalProposalQueueLibrary, ILocalAgentProposalLibrary, ILocalProposalReviewLibrary, ILocalSeriesGuidanceLibrary
{
    /// <summary>
    /// Builds a Conflict result from the current chapter, so the caller sees the version on disk,
    /// plus a conflict copy of the submitted text tagged with a fresh operation id.
    /// </summary>
    private LocalSaveResult Conflict(LocalChapter current, string submittedBody, string submittedTitle) => new(LocalSaveStatus.Conflict, current, files.Conflict(current.Id, submittedBody, submittedTitle, Guid.NewGuid().ToString()));

    /// <summary>
    /// The file on disk wins. If its hash differs from the stored one, the outside edit is recorded
    /// as an "external" revision before returning, and the row is reread so its revision reflects
    /// it. For example, stored revision 4 plus an edited file gives revision 5.
    /// </summary>
    private LocalChapter ReadCurrent(string chapterId)
    {
        var row = FindChapter(chapterId);
        var body = LibraryFiles.Read(ChapterPath(row));
        var hash = LibraryFiles.Hash(body);
        if (row.ContentHash != hash)
        {
            using var transaction = db.BeginTransaction();
            RecordChange(row, row.Title, body, "external", Guid.NewGuid().ToString(), transaction);
            transaction.Commit();
            row = FindChapter(chapterId);
        }
        return row.Model(body);
    }

    /// <summary>
    /// Captures enough to redo or judge the save after a crash. The old revision, hash and body
    /// detect drift, and the new body and hash are what gets written. file_existed is stored as 1
    /// or 0.
    /// </summary>
    private void InsertIntent(LocalChapter current, string title, string body, string source, bool fileExisted, SqliteTransaction transaction) => db.Execute(
        "INSERT INTO save_intents(id,chapter_id,old_revision,old_hash,old_body,new_hash,new_body,new_title,source,file_existed,status)\nVALUES(@id,@chapter,@revision,@oldHash,@oldBody,@newHash,@body,@title,@source,@existed,'pending')",
        new { id = Guid.NewGuid().ToString(), chapter = current.Id.ToString(), revision = current.Revision, oldHash = current.ContentHash, oldBody = current.BodyMarkdown, newHash = LibraryFiles.Hash(body), body, title, source, existed = fileExisted ? 1 : 0 }, transaction);

    /// <summary>
    /// Ordering by rowid replays intents in the order they were inserted.
    /// </summary>
    private List<SaveIntent> PendingIntents() => db.Query<SaveIntent>(
        "SELECT id Id,chapter_id ChapterId,old_revision OldRevision,old_hash OldHash,old_body OldBody,\n       new_hash NewHash,new_body NewBody,new_title NewTitle,source Source,file_existed FileExisted\nFROM save_intents WHERE status='pending' ORDER BY rowid").ToList();

    private void RecoverPending()
    {
        // Cloud recovery runs first, and any conflict it preserved stops recovery before local
        // intents are touched.
        if (RecoverCloudPending().Count != 0) throw new InvalidDataException("A cloud recovery conflict was preserved. Reopen the library to continue writing and review the copies in .belretor/conflicts.");
        var copies = new List<string>();
        foreach (var intent in PendingIntents())
        {
            // A conflict does not stop the loop, so every pending intent is resolved before
            // anything is reported.
            var result = CompleteIntent(intent);
            if (result.Status == LocalSaveStatus.Conflict) copies.Add(result.ConflictCopyPath);
        }
        // Throws only after all intents are processed, and lists every conflict copy path.
        if (copies.Count > 0) throw new InvalidDataException("A recovery conflict was found. The external manuscript file is unchanged and the submitted text was preserved at: " + string.Join(", ", copies) + ". Review those copies, then reopen the library to continue.");
    }

    private LocalSaveResult CompleteIntent(SaveIntent intent)
    {
        var row = FindChapter(intent.ChapterId);
        // The row must still be at the recorded revision and hash, and the stored bodies must
        // still hash to their recorded hashes. A mismatch means the database itself drifted, so
        // this throws and leaves the intent pending.
        if (row.Revision != intent.OldRevision || row.ContentHash != intent.OldHash || LibraryFiles.Hash(intent.OldBody) != intent.OldHash || LibraryFiles.Hash(intent.NewBody) != intent.NewHash)
            throw new InvalidDataException("A pending manuscript save does not match its recorded revision or checksum. Keep the library folder and recover it from a backup; pending text remains in the database.");
        var path = ChapterPath(row);
        // A missing file reads as null, and a null hash never equals either recorded hash.
        var actual = File.Exists(path) ? LibraryFiles.Read(path) : null;
        var actualHash = actual is null ? null : LibraryFiles.Hash(actual);
        // Covers a new chapter whose first save stopped before its file was created: no file now,
        // none recorded, and revision still 0.
        var anticipated = actual is null && intent.FileExisted == 0 && row.Revision == 0;
        // A match on the new hash means the write already landed, and a match on the old hash
        // means it has not. Any other content is a foreign edit, which is preserved as a conflict.
        if (actualHash != intent.NewHash && actualHash != intent.OldHash && !anticipated) return ConflictIntent(row, intent, actual);
        if (actualHash != intent.NewHash)
        {
            var rechecked = actual;
            // The callback runs before the staged file replaces the chapter file. It rereads the
            // chapter file and allows the replacement only if the text still equals what was read
            // above. When WriteAtomic reports false, the conflict is built from the rechecked
            // text.
            if (!files.WriteAtomic(path, intent.NewBody, true, () => { ChapterReplacementStaged?.Invoke(); var current = ChapterPath(row); rechecked = File.Exists(current) ? LibraryFiles.Read(current) : null; return rechecked == actual; })) return ConflictIntent(row, intent, rechecked);
        }
        // The database is updated only after the file holds the new body. A crash between the two
        // leaves the intent pending, and the next recovery sees actualHash equal to NewHash and
        // only records it.
        using var transact = db.BeginTransaction();
        RecordChange(row, intent.NewTitle, intent.NewBody, intent.Source, intent.Id, transact);
        // Clears both bodies once completed, so finished intents stop holding full chapter text.
        db.Execute("UPDATE save_intents SET status='completed',old_body='',new_body='' WHERE id=@id", new { id = intent.Id }, transact);
        transact.Commit();
        return new(LocalSaveStatus.Saved, FindChapter(row.Id).Model(intent.NewBody), null);
    }

    private LocalSaveResult ConflictIntent(ChapterRow row, SaveIntent intent, string? actual)
    {
        // With no file there is nothing to compare or keep, so recovery stops. The intent stays
        // pending.
        if (actual is null) throw new InvalidDataException("The manuscript file '" + ChapterPath(row) + "' disappeared during a pending save. Restore the file before reopening; submitted text remains in the database.");
        var copy = files.Conflict(Guid.Parse(row.Id), intent.NewBody, intent.NewTitle, intent.Id);
        using var transaction = db.BeginTransaction();
        // If the text left on disk differs from the row, it is recorded as its own external
        // revision so the database matches the file that stays in place.
        if (LibraryFiles.Hash(actual) != row.ContentHash) RecordChange(row, row.Title, actual, "external", Guid.NewGuid().ToString(), transaction);
        // The conflict path is stored relative to the library directory.
        db.Execute("UPDATE save_intents SET status='conflict',conflict_path=@copy WHERE id=@id", new { copy = Path.GetRelativePath(DirectoryPath, copy), intent.Id }, transaction);
        transaction.Commit();
        return new(LocalSaveStatus.Conflict, FindChapter(row.Id).Model(actual), copy);
    }

    private void RecordChange(ChapterRow row, string title, string body, string source, string operationId, SqliteTransaction transaction)
    {
        // checked makes overflow throw OverflowException instead of wrapping to a negative
        // revision.
        var revision = checked(row.Revision + 1);
        db.Execute("UPDATE chapters SET title=@title,revision=@revision,content_hash=@hash,word_count=@words WHERE id=@id", new { title, revision, hash = LibraryFiles.Hash(body), words = Belretor.Domain.WordCounter.Count(body), id = row.Id }, transaction);
        InsertRevision(row.Id, revision, title, body, source, transaction);
        // The outbox row carries the operation id. For a completed intent that is the intent's id,
        // while external edits get fresh ids.
        db.Execute("INSERT INTO change_outbox(operation_id,chapter_id,revision,kind,created_at) VALUES(@id,@chapter,@revision,'chapter_saved',@now)", new { id = operationId, chapter = row.Id, revision, now = Now() }, transaction);
        // Keeps only the 30 newest autosave revisions of this chapter, ranked by revision and then
        // rowid. Other sources are untouched. With 31 autosaves, the lowest one is deleted.
        db.Execute("DELETE FROM chapter_revisions WHERE chapter_id=@id AND source='autosave'\n  AND id NOT IN (SELECT id FROM chapter_revisions WHERE chapter_id=@id AND source='autosave' ORDER BY revision DESC,rowid DESC LIMIT 30)", new { id = row.Id }, transaction);
    }

    /// <summary>
    /// Databases without the continuity_records table make the continuity read and prune steps do
    /// nothing.
    /// </summary>
    private bool HasContinuitySchema() => db.ExecuteScalar<int>("SELECT count(*) FROM sqlite_master WHERE type='table' AND name='continuity_records'") == 1;
    /// <summary>
    /// Lazy iterator, so the query runs only when the result is enumerated.
    /// </summary>
    private IEnumerable<CloudSyncRecord> ContinuitySyncRecords()
    {
        if (!HasContinuitySchema()) yield break;
        foreach (var row in db.Query<(string Id, string Kind, string Payload)>("SELECT id,kind,payload FROM continuity_records ORDER BY kind,id"))
        {
            var payload = row.Payload;
            // Only the outgoing payload is rewritten; the stored row keeps state "running". The
            // same rule repeats for pulse and timeline runs.
            if (row.Kind == "book-analysis-run")
            {
                var record = JsonSerializer.Deserialize<LocalBookAnalysisRun>(payload);
                if (record?.State == "running") payload = JsonSerializer.Serialize(record with { State = "interrupted" });
            }
            if (row.Kind == "pulse-run")
            {
                var record = JsonSerializer.Deserialize<LocalPulseRun>(payload);
                if (record?.State == "running") payload = JsonSerializer.Serialize(record with { State = "interrupted" });
            }
            if (row.Kind == "timeline-run")
            {
                var record = JsonSerializer.Deserialize<LocalTimelineRun>(payload);
                if (record?.State == "running") payload = JsonSerializer.Serialize(record with { State = "interrupted" });
            }
            // The key has the form kind/id, the same form PruneContinuityMetadata checks against.
            yield return CloudSyncRecord.Create(row.Kind + "/" + row.Id, row.Kind, payload, false);
        }
    }

    private void PruneContinuityMetadata(IReadOnlySet<string> keys, SqliteTransaction transaction)
    {
        if (!HasContinuitySchema()) return;
        // ToArray reads every row before any delete runs on the same connection.
        foreach (var row in db.Query<(string Id, string Kind)>("SELECT id,kind FROM continuity_records", transaction: transaction).ToArray())
            if (!keys.Contains(row.Kind + "/" + row.Id)) db.Execute("DELETE FROM continuity_records WHERE id=@Id AND kind=@Kind", new { row.Id, row.Kind }, transaction);
    }

    private void WriteContinuityMetadata(IReadOnlyList<CloudSyncRecord> records, SqliteTransaction transaction)
    {
        // Records of other kinds are ignored here.
        foreach (var record in records.Where(r => ContinuityRecords.IsKind(r.Kind)))
        {
            var value = ContinuityRecords.Decode(record.Kind, record.Payload);
            // The id, series, book and revision come from the decoded payload, not from the record
            // key.
            var (id, seriesId, bookId, revision) = ContinuityRecords.Identity(value);
            // existing is null when no row with this kind and id is stored yet.
            var existing = db.ExecuteScalar<string?>("SELECT payload FROM continuity_records WHERE id=@id AND kind=@Kind", new { id = id.ToString(), record.Kind }, transaction);
            // A run still active on this computer is reported as interrupted in sync payloads.
            // Keep the stored running payload when the incoming record differs only by that state.
            if (record.Kind == "pulse-run" && IsActiveContinuityRun(record.Kind, id) && existing is not null)
            {
                var cloudRun = JsonSerializer.Deserialize<LocalPulseRun>(existing);
                if (cloudRun?.State == "running")
                {
                    var localOnly = cloudRun with { State = "interrupted" };
                    // The comparison is an exact string match. A stored running run that
                    // serializes to the incoming payload once flipped to interrupted is skipped.
                    // Any other difference falls through to the upsert.
                    if (JsonSerializer.Serialize(localOnly) == record.Payload) continue;
                }
            }
            if (record.Kind == "timeline-run" && IsActiveContinuityRun(record.Kind, id) && existing is not null)
            {
                var cloudRun = JsonSerializer.Deserialize<LocalTimelineRun>(existing);
                if (cloudRun?.State == "running")
                {
                    var localOnly = cloudRun with { State = "interrupted" };
                    if (JsonSerializer.Serialize(localOnly) == record.Payload) continue;
                }
            }
            if (record.Kind == "book-analysis-run" && IsActiveContinuityRun(record.Kind, id) && existing is not null)
            {
                var cloudRun = JsonSerializer.Deserialize<LocalBookAnalysisRun>(existing);
                if (cloudRun?.State == "running")
                {
                    var localOnly = cloudRun with { State = "interrupted" };
                    if (JsonSerializer.Serialize(localOnly) == record.Payload) continue;
                }
            }
            // Upserts on the (kind,id) pair, and book_id is null when the record has no book.
            db.Execute("INSERT INTO continuity_records(id,kind,series_id,book_id,payload,revision) VALUES(@id,@Kind,@series,@book,@Payload,@revision)\nON CONFLICT(kind,id) DO UPDATE SET series_id=excluded.series_id,book_id=excluded.book_id,payload=excluded.payload,revision=excluded.revision", new { id = id.ToString(), record.Kind, series = seriesId.ToString(), book = bookId?.ToString(), record.Payload, revision }, transaction);
        }
    }

    public Task<IReadOnlyList<CloudSyncRecord>> ReadSyncRecordsAsync(CancellationToken cancellationToken = default) => Within(ReadSyncRecords, cancellationToken);
    private IReadOnlyList<CloudSyncRecord> ReadSyncRecords()
    {
        EnsurePublishingCloudSupported();
        var result = new List<CloudSyncRecord>();
        foreach (var row in db.Query<SeriesRow>("SELECT id Id,title Title,kind Kind,sort_order SortOrder FROM series ORDER BY id"))
            Upsert("series", Guid.Parse(row.Id), new SyncSeries(Guid.Parse(row.Id), row.Title, row.Kind, row.SortOrder), result);
        foreach (var row in db.Query<BookRow>("SELECT id Id,series_id SeriesId,title Title,sort_order SortOrder,cover_asset CoverAsset FROM books ORDER BY id"))
            Upsert("book", Guid.Parse(row.Id), new SyncBook(Guid.Parse(row.Id), Guid.Parse(row.SeriesId), row.Title, row.SortOrder, row.CoverAsset), result);
        // Chapters go through ReadCurrent, so an outside file edit is recorded as a revision
        // before export. Reading sync records can therefore write to the database.
        foreach (var row in ChapterRows())
        {
            var chapter = ReadCurrent(row.Id);
            Upsert("chapter", chapter.Id, new SyncChapter(chapter.Id, chapter.BookId, chapter.Title, chapter.SortOrder, chapter.BodyMarkdown), result);
        }
        foreach (var row in db.Query<BibleRow>("SELECT id Id,series_id SeriesId,entry_type EntryType,title Title,body_markdown BodyMarkdown,aliases Aliases,revision Revision FROM bible_entries ORDER BY id"))
            Upsert("bible", Guid.Parse(row.Id), new SyncBible(Guid.Parse(row.Id), Guid.Parse(row.SeriesId), row.EntryType, row.Title, row.BodyMarkdown, row.Aliases), result);
        foreach (var row in db.Query<RevisionRow>("SELECT id Id,chapter_id ChapterId,revision Revision,title Title,body_markdown BodyMarkdown,source Source,created_at CreatedAt FROM chapter_revisions ORDER BY id"))
            Upsert("revision", Guid.Parse(row.Id), row.Model(), result);
        foreach (var row in db.Query<SavedPassageRow>("SELECT id Id,book_id BookId,source_chapter_id SourceChapterId,source_chapter_title SourceChapterTitle,source_revision SourceRevision,source_content_hash SourceContentHash,start_offset StartOffset,body_markdown BodyMarkdown,created_at CreatedAt FROM darlings ORDER BY id"))
            Upsert("passage", Guid.Parse(row.Id), row.Model(), result);
        // agent_turns is read only when the schema version is at least 5.
        if (db.ExecuteScalar<int>("PRAGMA user_version") >= 5)
            foreach (var payload in db.Query<string>("SELECT payload FROM agent_turns ORDER BY id"))
            {
                var turn = ReadAgentTurn(payload);
                // Running turns are exported as interrupted; stored turns are unchanged.
                Upsert("conversation", turn.Id, turn.State == "running" ? turn with { State = "interrupted" } : turn, result);
            }
        result.AddRange(ContinuitySyncRecords());
        foreach (var relative in SyncAssetPaths())
        {
            // Each asset carries its whole file content, keyed as asset/ plus its relative path.
            var asset = new SyncAsset(relative, File.ReadAllBytes(files.PathFor(relative)));
            result.Add(CloudSyncRecord.Create("asset/" + relative, "asset", JsonSerializer.Serialize(asset), false));
        }
        // The full record set is validated against this library's id before it is returned.
        ValidateSyncGraph(result, Info.Id);
        // Ordinal key order gives the same sequence regardless of culture.
        return result.OrderBy(x => x.Key, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Yields library-relative paths with forward slashes. Only top-level files of each folder are
    /// listed, in ordinal name order, and names ending in .tmp are skipped.
    /// </summary>
    private IEnumerable<string> SyncAssetPaths()
    {
        var assets = files.PathFor("assets");
        if (Directory.Exists(assets)) foreach (var path in Directory.EnumerateFiles(assets).Order(StringComparer.Ordinal))
            if (!path.EndsWith(".tmp", StringComparison.Ordinal)) yield return "assets/" + Path.GetFileName(path);
        foreach (var row in db.Query<BookRow>("SELECT id Id,series_id SeriesId FROM books ORDER BY id"))
        {
            // Each book's import folder is scanned under its series and book ids.
            var relative = $"series/{row.SeriesId}/books/{row.Id}/import";
            var directory = files.PathFor(relative);
            if (Directory.Exists(directory)) foreach (var path in Directory.EnumerateFiles(directory).Order(StringComparer.Ordinal))
                if (!path.EndsWith(".tmp", StringComparison.Ordinal)) yield return relative + "/" + Path.GetFileName(path);
        }
    }
}
