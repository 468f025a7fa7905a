/*
 * Opens or creates a single-writer library folder backed by SQLite, and runs continuity and
 * agent-conversation work through one serialised gate. CreateAsync and OpenAsync each take an
 * exclusive lock file, then open the database with WAL and full sync, and hand both to the
 * instance; if a step fails, they dispose whatever was already opened. Each public operation goes
 * through Within, which holds a one-slot semaphore, calls RecoverPending and runs the work on the
 * thread pool. Within raises DerivedDataChanged when SQLite's change counter moved. Listing
 * conversations first backfills unassigned turns into per-book conversations.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using Belretor.Core.Library;
using Microsoft.Data.Sqlite;

namespace Belretor.Persistence.Sqlite;

public sealed partial class LocalLibrary {
    private readonly HashSet<(string Kind, Guid Id)> activeContinuityRuns = [];
    /// <summary>
    /// A count of one means at most one Within body touches the single shared connection at a time;
    /// callers queue on WaitAsync instead of blocking threads.
    /// </summary>
    private readonly SemaphoreSlim boundary = new(1, 1);

    /// <summary>
    /// Raised by Within only after the semaphore is released, and only when the connection's
    /// total_changes() value differs from before the action.
    /// </summary>
    public event Action? DerivedDataChanged;

    internal Action? ChapterReplacementStaged { get; set; }

    public string DirectoryPath { get; }

    public LocalLibraryInfo Info { get; }

    public string? UpgradeBackupPath { get; private set; }

    /// <summary>
    /// Takes ownership of the open connection and the lock stream. It is private, so instances only
    /// come from CreateAsync or OpenAsync, which have already set the library up or checked it.
    /// </summary>
    private LocalLibrary(string directory, LocalLibraryInfo info, LibraryFiles files, SqliteConnection db, FileStream writerLock) {
        DirectoryPath = directory;
        Info = info;
        this.files = files;
        this.db = db;
        this.writerLock = writerLock;
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. The order is: validate, refuse a used
    /// folder, create directories, take the lock, create the schema, then write library.json.
    /// </summary>
    public static Task<LocalLibrary> CreateAsync(string directoryPath, string title, CancellationToken cancellationToken = default) {
        cancellationToken.ThrowIfCancellationRequested();
        ValidateTitle(title);
        var directory = NormaliseDirectory(directoryPath);
        var files = new LibraryFiles(directory);
        files.PathFor();
        // Any existing entry, even a single hidden file, makes this throw before anything is
        // written; a missing folder or an empty one passes.
        if (Directory.Exists(directory) && Directory.EnumerateFileSystemEntries(directory).Any())
            throw new IOException("Create a library in a new or empty folder. This folder already contains files; nothing has been overwritten.");
        Directory.CreateDirectory(directory);
        Directory.CreateDirectory(files.PathFor(".belretor"));
        FileStream? writer = null;
        SqliteConnection? db = null;
        try {
            writer = AcquireLock(files);
            db = Connect(files.PathFor(".belretor", "library.db"), true);
            ConfigureWrites(db);
            LibrarySchema.Create(db);
            // Format version 1 is the only value OpenAsync accepts, so a newly created library
            // always reopens.
            var info = new LocalLibraryInfo(Guid.NewGuid(), title, 1);
            files.WriteAtomic(files.PathFor("library.json"),
                JsonSerializer.Serialize(info, new JsonSerializerOptions { WriteIndented = true }), false, null);
            return Task.FromResult(new LocalLibrary(directory, info, files, db, writer));
        } catch {
            db?.Dispose();
            writer?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Checks the manifest and the database file before taking the lock. Then it connects,
    /// validates the schema, recovers pending work, reads every chapter, and upgrades the schema if
    /// it is old.
    /// </summary>
    public static async Task<LocalLibrary> OpenAsync(string directoryPath, CancellationToken cancellationToken = default) {
        cancellationToken.ThrowIfCancellationRequested();
        var directory = NormaliseDirectory(directoryPath);
        var files = new LibraryFiles(directory);
        var manifestPath = files.PathFor("library.json");
        LocalLibraryInfo? info;
        try {
            info = JsonSerializer.Deserialize<LocalLibraryInfo>(LibraryFiles.Read(manifestPath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        } catch (JsonException ex) {
            throw new InvalidDataException("The library.json manifest is invalid. Keep this folder and restore a backup into a new folder.", ex);
        }
        // Rejects a null manifest, an empty id, a blank title or a title with any control
        // character.
        if (info is null || info.Id == Guid.Empty || string.IsNullOrWhiteSpace(info.Title) || info.Title.Any(char.IsControl))
            throw new InvalidDataException("The library.json manifest is missing its identity or title. Open a valid Belretor library folder or restore a backup.");
        if (info.FormatVersion != 1)
            throw new InvalidDataException($"Library format version {info.FormatVersion} is unsupported. Use a compatible Belretor version; this library has not been changed.");
        var databasePath = files.PathFor(".belretor", "library.db");
        if (!File.Exists(databasePath))
            throw new InvalidDataException("The library database (.belretor/library.db) is missing. Restore a complete backup into a new folder.");
        FileStream? writer = null;
        SqliteConnection? db = null;
        try {
            // The lock is taken before the connection opens, so a second window fails here without
            // touching the database.
            writer = AcquireLock(files);
            files.PathFor(".belretor", "library.db-wal");
            files.PathFor(".belretor", "library.db-shm");
            db = Connect(databasePath, false);
            // Validation runs before ConfigureWrites, so a file that fails it gets no journal-mode
            // change from this open.
            var schemaVersion = LibrarySchema.Validate(db);
            ConfigureWrites(db);
            var library = new LocalLibrary(directory, info, files, db, writer);
            // Recovery and a read of each chapter happen before the library is returned; any
            // exception from them aborts the open and releases the lock and connection.
            library.RecoverPending();
            foreach (var row in library.ChapterRows()) library.ReadCurrent(row.Id);
            // Only schema versions below 8 are upgraded; version 8 or above is returned as it is.
            if (schemaVersion < 8) await library.UpgradeSchemaAsync(schemaVersion, cancellationToken).ConfigureAwait(false);
            return library;
        } catch (SqliteException ex) {
            db?.Dispose();
            writer?.Dispose();
            throw new InvalidDataException("The library database cannot be read. Keep the original folder and restore a complete backup into a new folder.", ex);
        } catch {
            db?.Dispose();
            writer?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Relative paths become absolute and lose a trailing separator, so "lib" and "lib/" under the
    /// same working folder give the same string.
    /// </summary>
    private static string NormaliseDirectory(string directoryPath) {
        ArgumentException.ThrowIfNullOrWhiteSpace(directoryPath, nameof(directoryPath));
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(directoryPath));
    }

    /// <summary>
    /// FileShare.None makes a second open of this file fail with IOException while the stream
    /// lives. Any IOException from opening it is reported with the already-open message.
    /// </summary>
    private static FileStream AcquireLock(LibraryFiles files) {
        try {
            return new FileStream(files.PathFor(".belretor", "writer.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        } catch (IOException ex) {
            throw new IOException("This library is already open in another Belretor window. Close it there before opening it here.", ex);
        }
    }

    /// <summary>
    /// With pooling off, disposing the connection really closes the file. create=false uses
    /// ReadWrite, so a missing file fails instead of being created empty. DefaultTimeout is in
    /// seconds.
    /// </summary>
    private static SqliteConnection Connect(string path, bool create) {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder {
            DataSource = path,
            Mode = create ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
            Pooling = false,
            ForeignKeys = true,
            DefaultTimeout = 5
        }.ToString());
        try {
            connection.Open();
            return connection;
        } catch {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// WAL journaling with synchronous=FULL syncs each commit to disk before it returns.
    /// </summary>
    private static void ConfigureWrites(SqliteConnection connection) =>
        connection.Execute("PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL;");

    /// <summary>
    /// Checks for disposal only after taking the semaphore, so a queued caller sees a dispose that
    /// happened while it waited. The token is checked again on the pool thread. The event fires
    /// after Release, so handlers can call back into the library without deadlocking.
    /// </summary>
    private async Task<T> Within<T>(Func<T> action, CancellationToken token) {
        await boundary.WaitAsync(token).ConfigureAwait(false);
        var changed = false;
        try {
            ObjectDisposedException.ThrowIf(disposed, this);
            return await Task.Run<T>(() => {
                token.ThrowIfCancellationRequested();
                files.PathFor(".belretor", "library.db");
                files.PathFor(".belretor", "library.db-wal");
                files.PathFor(".belretor", "library.db-shm");
                RecoverPending();
                // total_changes() counts rows changed on this connection since it opened. For
                // example, 40 before and 42 after sets changed, even if the action later threw.
                var changesBefore = db.ExecuteScalar<long>("SELECT total_changes()");
                try {
                    return action();
                } finally {
                    changed = db.ExecuteScalar<long>("SELECT total_changes()") != changesBefore;
                }
            }).ConfigureAwait(false);
        } finally {
            boundary.Release();
            if (changed) DerivedDataChanged?.Invoke();
        }
    }

    /// <summary>
    /// Marks one source passage complete and advances its Pulse or Timeline run in one transaction.
    /// A retry with identical output is a no-op that returns true.
    /// </summary>
    public Task CompleteContinuitySourceChunkAsync(Guid seriesId, Guid runId, Guid chunkId, string summary,
        IReadOnlyList<LocalPulsePoint> points, IReadOnlyList<Guid> proposalIds, CancellationToken cancellationToken = default) =>
        Within(() => {
            var chunk = FindContinuity<LocalContinuitySourceChunk>("continuity-source-chunk", chunkId) ?? throw new InvalidDataException("Unknown continuity passage.");
            if (chunk.SeriesId != seriesId || chunk.RunId != runId) throw new InvalidDataException("Passage outside its run.");
            var completed = chunk with { Complete = true, Summary = summary, Points = points, ProposalIds = proposalIds };
            LocalContinuityAnalysisRules.Validate(completed);
            // A passage that is already complete accepts only the same output again and writes
            // nothing; different output throws.
            if (chunk.Complete) {
                if (!Same(chunk, completed)) throw new InvalidDataException("A retry cannot overwrite completed source output.");
                return true;
            }
            foreach (var id in proposalIds) {
                var proposal = FindContinuity<LocalContinuityProposal>("continuity-proposal", id);
                // Each proposal must exist and match the passage's series, book, chapter and hash,
                // and its quote must sit inside the passage text. For example, with Offset 100,
                // text length 50 and a quote of length 10, the offset must fall in 100..140 and
                // the text at offset-100 must equal the quote.
                if (proposal is not null && proposal.SourceChunkId == chunk.Id && proposal.SeriesId == seriesId &&
                        proposal.BookId == chunk.BookId && proposal.ChapterId == chunk.ChapterId && proposal.SourceHash == chunk.SourceHash &&
                        proposal.SourceOffset is { } offset && offset >= chunk.Offset && offset <= chunk.Offset + chunk.Text.Length - proposal.Quote.Length &&
                        chunk.Text.AsSpan(offset - chunk.Offset, proposal.Quote.Length).SequenceEqual(proposal.Quote)) continue;
                throw new InvalidDataException("Proposal lacks this source checkpoint.");
            }
            // The transaction opens only after every check has passed, so a rejected call writes
            // nothing.
            using var transaction = db.BeginTransaction();
            if (chunk.Kind == "pulse") {
                var run = FindContinuity<LocalPulseRun>("pulse-run", runId) ?? throw new InvalidDataException("Unknown Pulse run.");
                if (run.State != "running" || !run.Plan.Contains(chunkId)) throw new InvalidDataException("Pulse run is no longer running.");
                var sources = ReadContinuityRecords<LocalContinuitySourceChunk>("continuity-source-chunk", "series_id", seriesId)
                    .Where(c => c.RunId == runId).ToDictionary(c => c.Id);
                // Follows plan order and swaps in the completed copy, since the stored passage is
                // still incomplete. A plan id with no passage in this run throws
                // KeyNotFoundException.
                var ordered = run.Plan.Select(id => id == chunkId ? completed : sources[id]).ToArray();
                var activePoints = ordered.SelectMany(c => c.Points).ToArray();
                var decisions = ReadContinuityRecords<LocalPulseDecision>("pulse-decision", "book_id", run.BookId);
                // DistinctBy keeps the first point for each id, so passage points take precedence
                // over author points with the same id. Stored decisions are then overlaid on the
                // merged set.
                var overlaid = LocalContinuityAnalysisRules.Overlay(
                    [.. activePoints.Concat(run.Points.Where(p => p.Source == "author")).DistinctBy(p => p.Id)], decisions);
                var complete = ordered.Where(c => c.Complete).ToArray();
                // A chapter counts as complete only when all of its planned passages are. For
                // example, if a1 is already done and a2 is completing now, chapter A is added.
                StoreContinuity(run with {
                    CompletedChunks = complete.Select(c => c.Key).ToArray(),
                    CompletedChapters = ordered.GroupBy(c => c.ChapterId).Where(g => g.All(c => c.Complete)).Select(g => g.Key).ToArray(),
                    Points = overlaid, Summary = summary }, transaction);
            } else {
                // Timeline runs record only the passage key; Distinct keeps a repeat from adding
                // it twice.
                var run = FindContinuity<LocalTimelineRun>("timeline-run", runId) ?? throw new InvalidDataException("Unknown Timeline run.");
                if (run.State != "running" || !run.Plan.Contains(chunkId)) throw new InvalidDataException("Timeline run is no longer running.");
                StoreContinuity(run with { CompletedChunks = [.. run.CompletedChunks.Append(chunk.Key).Distinct()] }, transaction);
            }
            // The passage is written after its run, in the same transaction, so both commit
            // together or neither does.
            StoreContinuity(completed, transaction);
            transaction.Commit();
            return true;
        }, cancellationToken);

    /// <summary>
    /// Passes both expected revisions straight through to EditPulsePointCore inside the gate.
    /// </summary>
    public Task<LocalPulseRun> DecidePulsePointAsync(Guid runId, Guid pointId, long expectedRunRevision, long expectedDecisionRevision,
        LocalPulsePoint? replacement, CancellationToken cancellationToken = default) =>
        Within(() => EditPulsePointCore(runId, expectedRunRevision, pointId, replacement, expectedDecisionRevision), cancellationToken);

    /// <summary>All agent conversations for a series, optionally narrowed to one book.
    /// First projects turns that have no conversation yet into per-book conversations,
    /// so existing per-book history survives.</summary>
    public Task<IReadOnlyList<LocalAgentConversation>> ListAgentConversationsAsync(Guid seriesId,
        Guid? bookId = null, CancellationToken cancellationToken = default) => Within(() => {
        // Checks the series and optional book with no chapter.
        ValidateContinuityScope(seriesId, bookId, null);
        using var transaction = db.BeginTransaction();
        // The backfill commits before the read, so a list call can write. When it does, Within
        // raises DerivedDataChanged.
        ProjectLegacyConversations(transaction);
        transaction.Commit();
        // Newest first, with ties broken by id so the order is stable.
        return (IReadOnlyList<LocalAgentConversation>)[.. ReadContinuityRecords<LocalAgentConversation>("chat-thread", "series_id", seriesId)
            .Where(c => bookId is null ? true : c.Scope.BookId == bookId)
            .OrderByDescending(c => c.CreatedAt).ThenBy(c => c.Id)];
    }, cancellationToken);

    /// <summary>Creates a new conversation under a fresh id, so a concurrent create just
    /// becomes a second conversation rather than overwriting one.</summary>
    public Task<LocalAgentConversation> CreateAgentConversationAsync(LocalAgentScope scope, string title,
        CancellationToken cancellationToken = default) => Within(() => {
        // Rejects a scope that fails its identity check, comes from another library, or fails the
        // continuity scope check.
        ValidateConversationScope(scope);
        using var transaction = db.BeginTransaction();
        var conversation = StoreContinuity(new LocalAgentConversation(Guid.NewGuid(), scope, title,
            DateTimeOffset.UtcNow, false, 0), transaction);
        transaction.Commit();
        return conversation;
    }, cancellationToken);

    /// <summary>Archives a conversation (hidden, never deleted). The caller must hold the
    /// current revision, and a stale archive fails loudly rather than overwriting.</summary>
    public Task<LocalAgentConversation> ArchiveAgentConversationAsync(Guid conversationId, long expectedRevision,
        CancellationToken cancellationToken = default) => Within(() => {
        var current = FindContinuity<LocalAgentConversation>("chat-thread", conversationId)
            ?? throw new InvalidDataException("That conversation no longer exists.");
        // A mismatch throws before any transaction starts, so a stale caller changes nothing.
        if (current.Revision != expectedRevision)
            throw new InvalidDataException("The conversation changed. Reload History before clearing.");
        using var transaction = db.BeginTransaction();
        var archived = StoreContinuity(current with { Archived = true }, transaction);
        transaction.Commit();
        return archived;
    }, cancellationToken);

    /// <summary>One bounded page of a conversation's turns, oldest-first within the page.</summary>
    public Task<LocalAgentTurnPage> ListAgentTurnsPageAsync(Guid conversationId, int limit = 20,
        LocalAgentTurnCursor? before = null, CancellationToken cancellationToken = default) =>
        Within(() => ReadAgentTurnPage(conversationId, before, limit), cancellationToken);

    /// <summary>
    /// The library id is compared with this library's manifest id, so scopes from another library
    /// are refused.
    /// </summary>
    private void ValidateConversationScope(LocalAgentScope scope) {
        scope.ValidateIdentity();
        if (scope.LibraryId != Info.Id) throw new InvalidDataException("The conversation belongs to another library.");
        ValidateContinuityScope(scope.SeriesId, scope.BookId, scope.ChapterId);
    }

    /// <summary>Idempotent backfill: every turn without a conversation_id must match its
    /// stored payload's identity and scope; its created_at is normalised, and the turns of
    /// each book are then assigned to that book's legacy conversation, created if missing.</summary>
    private void ProjectLegacyConversations(SqliteTransaction transaction) {
        // Read fully up front because the loop below updates the same rows.
        var unassigned = db.Query<(string Id, string Payload, string? BookId, string? ChapterId)>(
            "SELECT id,payload,book_id,chapter_id FROM agent_turns WHERE conversation_id IS NULL", transaction: transaction).ToArray();
        foreach (var row in unassigned) {
            var turn = ReadAgentTurn(row.Payload);
            var scope = turn.EffectiveScope;
            ValidateConversationScope(scope);
            // Compares string forms; a null scope id matches a NULL column, because both sides are
            // null.
            if (turn.Id.ToString() != row.Id || scope.BookId?.ToString() != row.BookId
                || scope.ChapterId?.ToString() != row.ChapterId)
                throw new InvalidDataException("Historical conversation indexes do not match their immutable sources.");
            // Stores the time as UTC in round-trip format, so text order matches time order for
            // the min() below.
            db.Execute("UPDATE agent_turns SET created_at=@created WHERE id=@Id",
                new { created = turn.CreatedAt.ToUniversalTime().ToString("O"), row.Id }, transaction);
        }
        // The inner join skips turns whose book has no books row; those turns stay unassigned
        // after this runs.
        var groups = db.Query<(string BookId, string EarliestCreated, string SeriesId)>("""
            SELECT t.book_id,min(t.created_at),b.series_id FROM agent_turns t JOIN books b ON b.id=t.book_id
            WHERE t.conversation_id IS NULL GROUP BY t.book_id,b.series_id
            """, transaction: transaction).ToArray();
        foreach (var (bookId, earliest, seriesId) in groups) {
            var bookGuid = Guid.Parse(bookId);
            // The id comes from the library and book ids, and the existence check keeps a rerun
            // from creating a second legacy conversation.
            var conversationId = LocalAgentConversation.LegacyId(Info.Id, bookGuid);
            if (FindContinuity<LocalAgentConversation>("chat-thread", conversationId) is null)
                StoreContinuity(new LocalAgentConversation(conversationId,
                    new LocalAgentScope(Info.Id, Guid.Parse(seriesId), "book", bookGuid, null),
                    "Chat", DateTimeOffset.Parse(earliest), false, 0), transaction);
            // Only turns still unassigned are claimed, so turns already linked to a conversation
            // are never moved.
            db.Execute("UPDATE agent_turns SET conversation_id=@id WHERE book_id=@book AND conversation_id IS NULL",
                new { id = conversationId.ToString(), book = bookId }, transaction);
        }
    }
}
