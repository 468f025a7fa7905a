/*
 * Stores and checks book analysis runs, their chunks and review decisions, and manages series,
 * book covers and chapters in the SQLite library. Each public method does its checks first and its
 * work inside Within, and opens a transaction only for the writes, so a failed check never leaves
 * a partial write. For analysis records, Same compares JSON forms, so only the listed mutable
 * fields may differ from what is stored. A cover image is written as a file named by its hash
 * before the book row points at it, and series and cover changes add a change_outbox row in the
 * same transaction. Chapter creation and saves first record a pending intent, which RecoverPending
 * or CompleteIntent then finishes.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Dapper;
using Belretor.Core.Cloud;
using Belretor.Core.Library;
using Belretor.Domain;
using Microsoft.Data.Sqlite;

namespace Belretor.Persistence.Sqlite;

public sealed partial class LocalLibrary : ILocalAgentLibrary
{
    /// <summary>
    /// Stores a new run together with all of its chunks in one transaction, after checking that the
    /// plan is fresh and that the source text has not moved on since the chunks were cut.
    /// </summary>
    public Task<LocalBookAnalysisRun> CreateBookAnalysisAsync(
        LocalBookAnalysisRun run, IReadOnlyList<LocalBookAnalysisChunk> chunks,
        CancellationToken cancellationToken = default) => Within(() =>
    {
        LocalBookAnalysisRules.Validate(run);
        ValidateContinuityScope(run.SeriesId, run.BookId);
        // A new run must be at revision 0 in state queued or empty, with as many chunks as plan
        // entries. Each chunk must belong to this run, book and series, and be queued at revision
        // 0 with no findings or extracted items.
        if (run.Revision != 0 || run.State is not ("queued" or "empty")
            || run.Plan.Count != chunks.Count
            || chunks.Any(c => c.RunId != run.Id || c.BookId != run.BookId
                || c.SeriesId != run.SeriesId || c.State != "queued"
                || c.Revision != 0 || c.Findings.Count != 0
                || c.Extracted.Count != 0))
            throw new InvalidDataException("Invalid initial analysis plan.");

        // Source chunks are grouped by chapter, and ChapterId.Value throws if such a chunk has no
        // chapter. For example, chunks at offsets 0 "Hello " and 6 "world" join to "Hello world",
        // which must equal the chapter body exactly.
        foreach (var group in chunks.Where(static c => c.Plan.Phase == "source")
            .GroupBy(static c => c.Plan.ChapterId!.Value))
        {
            var current = ReadCurrent(group.Key.ToString());
            ValidateContinuityScope(run.SeriesId, run.BookId, group.Key);
            var snapshot = string.Concat(group.OrderBy(static c => c.Plan.Offset)
                .Select(static c => c.Text));
            // Every chunk's SourceHash must also equal the chapter's current ContentHash, so an
            // edit made between planning and saving is rejected.
            if (snapshot != current.BodyMarkdown
                || group.Any(c => c.Plan.SourceHash != current.ContentHash))
                throw new InvalidDataException("The source changed before the analysis was saved.");
        }

        using var tx = db.BeginTransaction();
        var storedRun = StoreContinuity(run, tx);
        foreach (var chunk in chunks)
        {
            // The match is by JSON equality against any plan entry. A throw here disposes the
            // uncommitted transaction, which discards the run row written above.
            if (!run.Plan.Any(p => Same(p, chunk.Plan)))
                throw new InvalidDataException("Chunk outside immutable plan.");
            StoreContinuity(chunk, tx);
        }
        // The graph check runs after the writes but before Commit, so a failing graph leaves
        // nothing stored.
        ContinuityRecords.ValidateAnalysisGraph(storedRun, chunks, requirePortable: false);
        tx.Commit();
        return storedRun;
    }, cancellationToken);

    /// <summary>
    /// Updates only a run's State, Error and Revision. Every other field must match the stored run.
    /// </summary>
    public Task<LocalBookAnalysisRun> SaveBookAnalysisRunAsync(
        LocalBookAnalysisRun run, CancellationToken cancellationToken = default) =>
        Within(() =>
        {
            LocalBookAnalysisRules.Validate(run);
            var current = FindContinuity<LocalBookAnalysisRun>(
                "book-analysis-run", run.Id) ?? throw new InvalidDataException("Unknown analysis run.");
            // The three mutable fields are copied onto the stored run, so any difference that
            // remains after this means an immutable field changed.
            var releasedCurrent = current with
            {
                State = run.State,
                Error = run.Error,
                Revision = run.Revision
            };
            if (!Same(releasedCurrent, run))
                throw new InvalidDataException(
                    "Analysis request and source plan are immutable.");
            // Chunks are looked up by book and then narrowed to this run, because several runs can
            // exist for one book.
            var chunks = ReadContinuityRecords<LocalBookAnalysisChunk>(
                    "book-analysis-chunk", "book_id", run.BookId)
                .Where(c => c.RunId == run.Id).ToArray();
            // Only a run being marked complete must have a valid analysis graph. Other state
            // changes skip this check.
            if (run.State == "complete")
                ContinuityRecords.ValidateAnalysisGraph(
                    run, chunks, requirePortable: false);
            using var tx = db.BeginTransaction();
            var stored = StoreContinuity(run, tx);
            tx.Commit();
            // Called after Commit with the new state, so it never sees a state that was rolled
            // back.
            MarkContinuityRun("book-analysis-run", run.Id, run.State);
            return stored;
        }, cancellationToken);

    /// <summary>
    /// Saves one chunk's progress while its run is running. The chunk's source snapshot and plan
    /// cannot change.
    /// </summary>
    public Task<LocalBookAnalysisChunk> SaveBookAnalysisChunkAsync(
        LocalBookAnalysisChunk chunk,
        CancellationToken cancellationToken = default) =>
        Within(() =>
        {
            LocalBookAnalysisRules.Validate(chunk);
            var run = FindContinuity<LocalBookAnalysisRun>(
                "book-analysis-run", chunk.RunId)
                ?? throw new InvalidDataException("Unknown analysis run.");
            var current = FindContinuity<LocalBookAnalysisChunk>(
                "book-analysis-chunk", chunk.Id)
                ?? throw new InvalidDataException("Unknown analysis chunk.");
            // These are the fields a chunk save may change. Anything else that differs from the
            // stored chunk is rejected below.
            var immutable = current with
            {
                SupportingContextJson = chunk.SupportingContextJson,
                State = chunk.State,
                Summary = chunk.Summary,
                Findings = chunk.Findings,
                Extracted = chunk.Extracted,
                Error = chunk.Error,
                Revision = chunk.Revision
            };
            // Once the stored chunk is complete, only Revision may differ, so its output can be
            // saved again only if it is identical.
            if (!Same(immutable, chunk) || (current.State == "complete"
                && !Same(current with { Revision = chunk.Revision }, chunk)))
                throw new InvalidDataException(
                    "Completed output and source snapshots cannot be overwritten.");
            if (run.State != "running")
                throw new InvalidDataException("This analysis is not running.");
            // The incoming chunk replaces its stored copy in this list, so the graph is checked as
            // it will look after the save.
            var chunks = ReadContinuityRecords<LocalBookAnalysisChunk>(
                    "book-analysis-chunk", "book_id", chunk.BookId)
                .Where(c => c.RunId == run.Id)
                .Select(c => c.Id == chunk.Id ? chunk : c)
                .ToArray();
            ContinuityRecords.ValidateAnalysisGraph(
                run, chunks, requirePortable: false);
            using var tx = db.BeginTransaction();
            var stored = StoreContinuity(chunk, tx);
            tx.Commit();
            return stored;
        }, cancellationToken);

    public Task<IReadOnlyList<LocalReviewDecision>> ListReviewDecisionsAsync(
        Guid bookId, CancellationToken cancellationToken = default) =>
        Within(() => ReadContinuityRecords<LocalReviewDecision>(
            "review-decision", "book_id", bookId), cancellationToken);

    /// <summary>
    /// Records a decision on one finding of a run, keyed by the finding's fingerprint within the
    /// book.
    /// </summary>
    public Task<LocalReviewDecision> DecideReviewFindingAsync(
        Guid runId, Guid findingId, string decision, string note = "",
        CancellationToken cancellationToken = default) =>
        Within(() =>
        {
            var run = FindContinuity<LocalBookAnalysisRun>(
                "book-analysis-run", runId)
                ?? throw new InvalidDataException("Unknown analysis run.");
            // First throws InvalidOperationException when no chunk of this run holds a finding
            // with that id.
            var finding = ReadContinuityRecords<LocalBookAnalysisChunk>(
                    "book-analysis-chunk", "book_id", run.BookId)
                .Where(c => c.RunId == runId)
                .SelectMany(static c => c.Findings)
                .First(f => f.Id == findingId);
            var fingerprint = LocalBookAnalysisRules.FindingFingerprint(
                run.BookId, finding);
            // The id comes from the book and the fingerprint, not from the run or finding id. A
            // matching finding from a later run therefore maps to the same decision record, and
            // its prior revision is carried over.
            var id = LocalBookAnalysisRules.StableId(
                $"review-decision:{run.BookId}:{fingerprint}");
            var prior = FindContinuity<LocalReviewDecision>(
                "review-decision", id);
            var record = new LocalReviewDecision(
                id, run.SeriesId, run.BookId, runId, findingId, fingerprint,
                decision, note, DateTimeOffset.UtcNow, prior?.Revision ?? 0);
            using var tx = db.BeginTransaction();
            var stored = StoreContinuity(record, tx);
            tx.Commit();
            return stored;
        }, cancellationToken);

    /// <summary>
    /// Equal only when both values serialize to the same JSON text, so every serialized property
    /// counts, nested lists included.
    /// </summary>
    private static bool Same<T>(T a, T b) =>
        JsonSerializer.Serialize(a) == JsonSerializer.Serialize(b);

    /// <summary>
    /// Series are sorted by sort_order and then id. A kind of "standalone" becomes the boolean
    /// flag, and any other kind gives false.
    /// </summary>
    public Task<IReadOnlyList<LocalSeries>> ListSeriesAsync(CancellationToken cancellationToken = default)
        => Within<IReadOnlyList<LocalSeries>>(() => db.Query<SeriesRow>(
            "SELECT id Id,title Title,kind Kind,sort_order SortOrder FROM series ORDER BY sort_order,id")
            .Select(s => new LocalSeries(Guid.Parse(s.Id), s.Title, s.Kind == "standalone", s.SortOrder))
            .ToArray(), cancellationToken);

    /// <summary>
    /// The title is checked before Within, so a bad title throws before any database work starts.
    /// </summary>
    public Task<LocalSeries> CreateSeriesAsync(string title, CancellationToken cancellationToken = default)
    {
        ValidateTitle(title);
        return Within(() =>
        {
            // The new series goes one past the highest sort_order, or to 0 when there are none.
            // For example, orders 0, 1 and 4 give 5.
            var series = new LocalSeries(Guid.NewGuid(), title, false,
                db.ExecuteScalar<int>("SELECT COALESCE(MAX(sort_order)+1,0) FROM series"));
            using var tx = db.BeginTransaction();
            db.Execute("INSERT INTO series(id,title,kind,sort_order) VALUES(@id,@title,'series',@sort)",
                new { id = series.Id.ToString(), title, sort = series.SortOrder }, tx);
            // The outbox row has no chapter and revision 0, and only records that a series was
            // created.
            db.Execute(
                "INSERT INTO change_outbox(operation_id,chapter_id,revision,kind,created_at)"
                + " VALUES(@id,NULL,0,'series_created',@now)",
                new { id = Guid.NewGuid().ToString(), now = Now() }, tx);
            tx.Commit();
            return series;
        }, cancellationToken);
    }

    public Task SetBookCoverAsync(Guid bookId, byte[]? image, CancellationToken cancellationToken = default)
    {
        // The bytes are copied first, so changes the caller makes to the array later cannot affect
        // what gets checked and written.
        var bytes = image?.ToArray();
        string? extension = null;
        if (bytes is not null)
        {
            if (bytes.Length is 0 or > MaximumCoverBytes)
                throw new ArgumentException("Choose a PNG or JPEG cover smaller than 15 MB.");
            // The extension comes from which of the two byte prefixes the data starts with. Data
            // matching neither is rejected before any file or row is touched.
            extension = bytes.AsSpan().StartsWith(new byte[]
                {0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A}) ? ".png"
                : bytes.AsSpan().StartsWith(new byte[] {0xFF, 0xD8, 0xFF}) ? ".jpg"
                : throw new ArgumentException("Choose a PNG or JPEG image.");
        }
        return Within(() =>
        {
            if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM books WHERE id=@id", new { id = bookId.ToString() }) != 1)
                throw new InvalidDataException("This book is no longer in the library.");
            string? asset = null;
            if (bytes is not null)
            {
                // The name is the 64-character lowercase hex SHA-256 plus the extension, the form
                // ReadBookCoverAsync requires. Identical images share one file.
                asset = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant() + extension;
                var path = files.PathFor("assets", asset!);
                Directory.CreateDirectory(files.PathFor("assets"));
                // An existing asset with this name must hold exactly these bytes. Otherwise the
                // write stops rather than pointing the book at different content.
                if (File.Exists(path))
                {
                    if (!bytes.AsSpan().SequenceEqual(File.ReadAllBytes(path)))
                        throw new InvalidDataException(
                            "An existing cover asset has changed. Keep it and restore a backup before replacing the cover.");
                }
                else
                {
                    // The bytes go to a uniquely named staging file first, are flushed to disk,
                    // and are then moved without overwrite. Readers never see a half-written
                    // asset, and the finally block deletes the staging file whenever the move did
                    // not happen.
                    var staging = files.PathFor("assets", Guid.NewGuid().ToString("N") + ".tmp");
                    try
                    {
                        using (var stream = new FileStream(staging, FileMode.CreateNew,
                            FileAccess.Write, FileShare.None))
                        {
                            stream.Write(bytes);
                            stream.Flush(true);
                        }
                        File.Move(staging, files.PathFor("assets", asset!), overwrite: false);
                    }
                    finally
                    {
                        if (File.Exists(staging)) File.Delete(staging);
                    }
                }
            }
            // The row is updated only once the file is in place. A null image clears cover_asset,
            // and the old asset file is left on disk.
            using var tx = db.BeginTransaction();
            db.Execute("UPDATE books SET cover_asset=@asset WHERE id=@id",
                new { asset, id = bookId.ToString() }, tx);
            db.Execute(
                "INSERT INTO change_outbox(operation_id,chapter_id,revision,kind,created_at)"
                + " VALUES(@id,NULL,0,'book_cover_changed',@now)",
                new { id = Guid.NewGuid().ToString(), now = Now() }, tx);
            tx.Commit();
            // The true is discarded, because this method returns a plain Task.
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Returns null when the book has no cover reference or its file is missing.
    /// </summary>
    public Task<byte[]?> ReadBookCoverAsync(Guid bookId, CancellationToken cancellationToken = default) =>
        Within(() =>
        {
            var asset = db.ExecuteScalar<string?>(
                "SELECT cover_asset FROM books WHERE id=@id", new { id = bookId.ToString() });
            if (asset is null) return null;
            // The stored name must be a 64-character hex hash with .png or .jpg before it is
            // turned into a path.
            if (!System.Text.RegularExpressions.Regex.IsMatch(
                    asset, @"\A[a-f0-9]{64}\.(png|jpg)\z"))
                throw new InvalidDataException("This book has an invalid cover reference.");
            var path = files.PathFor("assets", asset!);
            if (!File.Exists(path)) return null;
            // The size is checked before reading, so an oversized file is never loaded into
            // memory.
            if (new FileInfo(path).Length > MaximumCoverBytes)
                throw new InvalidDataException("This cover is too large to display.");
            return File.ReadAllBytes(path);
        }, cancellationToken);

    public Task<IReadOnlyList<LocalChapterSummary>> ListChaptersAsync(Guid bookId, CancellationToken cancellationToken = default)
        => Within<IReadOnlyList<LocalChapterSummary>>(() =>
        {
            RequireBook(bookId);
            // ToList materializes the query before ReadCurrent runs further queries for each row.
            // The word count is recounted from the current body rather than taken from the
            // word_count column.
            return db.Query<ChapterRow>("""
                SELECT c.id Id,c.book_id BookId,b.series_id SeriesId,c.title Title,c.sort_order SortOrder,
                       c.revision Revision,c.content_hash ContentHash,c.word_count WordCount
                FROM chapters c JOIN books b ON b.id=c.book_id WHERE c.book_id=@book ORDER BY c.sort_order,c.id
                """, new { book = bookId.ToString() }).ToList().Select(row => {
                    var current = ReadCurrent(row.Id);
                    return new LocalChapterSummary(current.Id, current.BookId,
                        current.Title, current.SortOrder, current.Revision,
                        WordCounter.Count(current.BodyMarkdown));
                }).ToList();
        }, cancellationToken);

    public Task<LocalChapter> CreateChapterAsync(Guid bookId, string title, CancellationToken cancellationToken = default)
    {
        ValidateTitle(title);
        return Within(() => {
            RequireBook(bookId);
            var id = Guid.NewGuid().ToString();
            using (var tx = db.BeginTransaction())
            {
                // Assign the next position atomically with the insert so a concurrent
                // add in another process can't get the same sort_order.
                db.Execute("""
                    INSERT INTO chapters(id,book_id,title,sort_order,revision,content_hash,word_count)
                    VALUES(@id,@book,@title,(SELECT COALESCE(MAX(sort_order)+1,0) FROM chapters WHERE book_id=@book),0,@hash,0)
                    """, new { id, book = bookId.ToString(), title, hash = LibraryFiles.Hash("") }, tx);
                var row = FindChapter(id);
                // The new chapter's empty body is recorded as a pending save intent in the same
                // transaction as the insert.
                InsertIntent(row.Model(""), title, "", "save", false, tx);
                tx.Commit();
            }
            // RecoverPending runs after Commit to finish the intent, and the chapter is then read
            // back in its completed state.
            RecoverPending();
            return ReadCurrent(id);
        }, cancellationToken);
    }

    /// <summary>
    /// Used by chapter operations to fail with a readable message when the book id no longer
    /// exists.
    /// </summary>
    private void RequireBook(Guid bookId)
    {
        if (db.ExecuteScalar<long>("SELECT COUNT(*) FROM books WHERE id=@id", new { id = bookId.ToString() }) == 0)
            throw new InvalidDataException($"Book {bookId} was not found. Reload the library before adding chapters.");
    }

    public Task<LocalChapter> ReadChapterAsync(Guid chapterId, CancellationToken cancellationToken = default)
        => Within(() => ReadCurrent(chapterId.ToString()), cancellationToken);

    public Task<LocalSaveResult> SaveChapterAsync(LocalChapterDraft draft, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ValidateTitle(draft.Title);
        ArgumentNullException.ThrowIfNull(draft.BodyMarkdown);
        if (draft.Source is not ("save" or "autosave" or "restore" or "external"))
            throw new ArgumentException(
                "Save source must be save, autosave, restore or external.", nameof(draft));
        // Encode is called only for its checks on the body, so unencodable text fails before
        // Within. Its result is not used.
        LibraryFiles.Encode(draft.BodyMarkdown);
        return Within(() => SaveDraft(draft), cancellationToken);
    }

    private LocalSaveResult SaveDraft(LocalChapterDraft draft) {
        var current = ReadCurrent(draft.ChapterId.ToString());
        // Both the revision and the content hash must match what the editor started from.
        // Otherwise a conflict result is returned with the draft's text instead of a write.
        if (current.Revision != draft.ExpectedRevision || current.ContentHash != draft.ExpectedContentHash)
            return Conflict(current, draft.BodyMarkdown, draft.Title);
        // Only an autosave of an unchanged title and body is skipped. Explicit saves, restores and
        // external saves still write.
        if (draft.Source == "autosave" && current.BodyMarkdown == draft.BodyMarkdown && current.Title == draft.Title)
            return new LocalSaveResult(LocalSaveStatus.Saved, current, null);
        using (var tx = db.BeginTransaction())
        {
            InsertIntent(current, draft.Title, draft.BodyMarkdown, draft.Source, true, tx);
            tx.Commit();
        }
        // Single requires exactly one pending intent for this chapter, the one just committed, and
        // throws otherwise.
        var intent = PendingIntents().Single(x => x.ChapterId == current.Id.ToString());
        return CompleteIntent(intent);
    }
}
