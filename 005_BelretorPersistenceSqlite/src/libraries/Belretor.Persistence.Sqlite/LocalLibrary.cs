/*
 * Stores agent chat turns, exports the library as a verified zip backup, saves and lists series
 * reference entries, and lists book analysis runs and chunks. Turn and reference saves write their
 * row and a change_outbox row within the caller's transaction, and reference saves use a revision
 * check so a stale edit is refused. The backup first resolves the destination and keeps it outside
 * the library folder. It then collects files into memory and checks the manifest and chapter
 * hashes against that copy. It adds a database snapshot, writes a staged archive, re-reads and
 * hashes it, and moves it into place only if the destination still resolves to the same physical
 * path.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using Belretor.Core.Cloud;
using Belretor.Core.Library;
using Microsoft.Data.Sqlite;

namespace Belretor.Persistence.Sqlite;

public sealed partial class LocalLibrary : ILocalLibrary, ILocalConversationLibrary, ILocalBookAnalysisLibrary, ILocalKnowledgeLibrary, ILocalProposalQueueLibrary, ILocalAgentProposalLibrary, ILocalAgentLibrary, ILocalProposalReviewLibrary, ILocalContinuityLibrary, ILocalSeriesGuidanceLibrary, ICloudSyncLibrary, ILocalDerivedChangeSource, IAsyncDisposable
{
        /// <summary>
        /// Writes one turn inside the caller's transaction. The database user_version picks between
        /// the older agent_turns layout, whose insert has no conversation_id, and the current one.
        /// </summary>
        private void StoreAgentTurn(LocalAgentTurn turn, SqliteTransaction transaction)
        {
                var scope = turn.EffectiveScope;
                if (db.ExecuteScalar<int>("PRAGMA user_version", transaction: transaction) < 7)
                {
                        // The older layout can record only a book and chapter, so a turn with a
                        // conversation, an explicit scope or no Context is refused rather than
                        // stored without them.
                        if (turn.ConversationId is not null || turn.Scope is not null || turn.Context is null)
                                throw new InvalidDataException("A newer conversation needs a library upgrade before recovery.");
                        // Upsert on id: storing the same turn again replaces only its payload and
                        // keeps the original book, chapter and created_at. BookId and ChapterId
                        // are assumed present on this path.
                        db.Execute("INSERT INTO agent_turns(id,book_id,chapter_id,payload,created_at) VALUES(@id,@book,@chapter,@payload,@created)\nON CONFLICT(id) DO UPDATE SET payload=excluded.payload", new
                        {
                                id = turn.Id.ToString(), book = scope.BookId!.Value.ToString(), chapter = scope.ChapterId!.Value.ToString(), payload = JsonSerializer.Serialize(turn), created = turn.CreatedAt.ToString("O")
                        }, transaction);
                        return;
                }
                // An explicit conversation wins. Otherwise the legacy id is derived from the
                // library id and the book, and a turn with no book in scope cannot be placed
                // anywhere, so it throws.
                var conversationId = turn.ConversationId ?? (scope.BookId is { } scopedBook ? LocalAgentConversation.LegacyId(Info.Id, scopedBook) : throw new InvalidDataException("A broad request needs a conversation."));
                // When the legacy id is used, its chat-thread record is created once, titled
                // "Chat" with book scope, so later lookups find the conversation the turn points
                // at.
                if (turn.ConversationId is null && FindContinuity<LocalAgentConversation>("chat-thread", conversationId) is null)
                        StoreContinuity(new LocalAgentConversation(conversationId, new(Info.Id, scope.SeriesId, "book", scope.BookId, null), "Chat", turn.CreatedAt), transaction);
                // The upsert also rewrites conversation_id, so storing a turn again can move it to
                // another conversation.
                db.Execute("INSERT INTO agent_turns(id,book_id,chapter_id,payload,created_at,conversation_id) VALUES(@id,@book,@chapter,@payload,@created,@conversation)\nON CONFLICT(id) DO UPDATE SET payload=excluded.payload,conversation_id=excluded.conversation_id", new
                {
                        id = turn.Id.ToString(), book = scope.BookId?.ToString(), chapter = scope.ChapterId?.ToString(), payload = JsonSerializer.Serialize(turn), created = turn.CreatedAt.ToUniversalTime().ToString("O"), conversation = conversationId.ToString()
                }, transaction);
                // Each call queues a fresh operation id with revision 0, so storing the same turn
                // twice queues two outbox rows.
                db.Execute("INSERT INTO change_outbox(operation_id,object_id,revision,kind,created_at) VALUES(@id,@object,0,'conversation-saved',@now)", new { id = Guid.NewGuid().ToString(), @object = turn.Id.ToString(), now = Now() }, transaction);
        }

        public async Task ExportBackupAsync(string destinationFile, CancellationToken cancellationToken = default)
        {
                ArgumentException.ThrowIfNullOrWhiteSpace(destinationFile);
                var destination = Path.GetFullPath(destinationFile);
                // The resolved physical path is kept so it can be compared again just before the
                // final move.
                var physicalDestination = ValidateBackupDestination(destination);
                await Within(() =>
                {
                        cancellationToken.ThrowIfCancellationRequested();
                        // ReadCurrent is called on every chapter before the rows are read again,
                        // so the hash check below compares against rows as they stand after that
                        // pass.
                        var chapters = ChapterRows();
                        foreach (var chapter in chapters)
                                ReadCurrent(chapter.Id);
                        chapters = ChapterRows();
                        // Keys are forward-slash relative paths compared ordinally; Add throws if
                        // two files map to the same key.
                        var selected = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                        foreach (var path in BackupFiles(DirectoryPath))
                        {
                                cancellationToken.ThrowIfCancellationRequested();
                                var relative = Path.GetRelativePath(DirectoryPath, path).Replace(Path.DirectorySeparatorChar, '/');
                                // A backslash can survive the separator replace where it is a
                                // legal filename character. Any such name, a colon, or an empty,
                                // "." or ".." segment would not be a plain relative entry name, so
                                // the backup stops instead of renaming silently.
                                if (relative.Contains('\\') || relative.Contains(':') || relative.Split('/').Any(part => part is "" or "." or ".."))
                                        throw new InvalidDataException($"The library file '{relative}' cannot be safely included in a portable backup. Rename it before trying again.");
                                // The bytes are read into memory now, so the manifest check, the
                                // hash checks, the archive and its verification all use this one
                                // copy.
                                selected.Add(relative, File.ReadAllBytes(files.PathFor(Path.GetRelativePath(DirectoryPath, path))));
                        }
                        try
                        {
                                // The manifest must be among the collected files and deserialize
                                // to a value equal to the Info held in memory; a missing or
                                // altered manifest aborts.
                                if (!selected.TryGetValue("library.json", out var manifestBytes) || JsonSerializer.Deserialize<LocalLibraryInfo>(manifestBytes, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) != Info)
                                        throw new InvalidDataException("The library manifest changed while the library was open. Restore its original identity and version before taking a backup.");
                        }
                        catch (JsonException exception)
                        {
                                throw new InvalidDataException("The library manifest is no longer valid. Restore it before taking a backup.", exception);
                        }
                        // Each chapter's collected bytes are hashed as lowercase hex SHA-256 and
                        // compared with the stored ContentHash; a missing or edited file aborts
                        // before anything is written.
                        foreach (var chapter in chapters)
                        {
                                var relative = Path.GetRelativePath(DirectoryPath, ChapterPath(chapter)).Replace(Path.DirectorySeparatorChar, '/');
                                if (!selected.TryGetValue(relative, out var content) || Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant() != chapter.ContentHash)
                                        throw new InvalidDataException("A chapter changed or disappeared while preparing the backup. Keep the library open and try again after the external editor has saved.");
                        }
                        // A unique temp folder holds the database snapshot. The staged archive
                        // sits beside the destination so the final move stays within that folder.
                        var temp = Path.Combine(Path.GetTempPath(), "belretor-backup-" + Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(temp);
                        var staged = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        try
                        {
                                var snapshot = Path.Combine(temp, "library.db");
                                // SqliteConnection.BackupDatabase copies the live database into
                                // the snapshot file, and the copy is checked against the schema
                                // before it is archived.
                                using (var clean = Connect(snapshot, true))
                                {
                                        db.BackupDatabase(clean);
                                        LibrarySchema.Validate(clean);
                                }
                                cancellationToken.ThrowIfCancellationRequested();

                                // CreateNew fails rather than reuse an existing staged file.
                                using (var output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                                {
                                        // leaveOpen lets the stream be flushed to disk after
                                        // disposing the archive has written the zip's central
                                        // directory.
                                        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
                                        {
                                                foreach (var (relative, content) in selected)
                                                {
                                                        cancellationToken.ThrowIfCancellationRequested();
                                                        using var stream = archive.CreateEntry(relative, CompressionLevel.Optimal).Open();
                                                        stream.Write(content);
                                                }
                                                // The database goes under .belretor, which
                                                // BackupFiles skips apart from its conflicts folder,
                                                // so this name cannot clash with a collected file.
                                                archive.CreateEntryFromFile(snapshot, ".belretor/library.db", CompressionLevel.Optimal);
                                        }
                                        output.Flush(flushToDisk: true);
                                }
                                VerifyArchive(staged, selected, snapshot);
                                cancellationToken.ThrowIfCancellationRequested();
                                // A link swapped in along the destination path since validation
                                // would redirect the move, so the path is resolved again and must
                                // match.
                                if (ResolveLinks(destination) != physicalDestination)
                                        throw new IOException("The backup destination changed while the backup was being prepared. Choose it again.");
                                File.Move(staged, destination, true);
                        }
                        finally
                        {
                                // The staged file exists here only when an earlier step failed;
                                // the temp folder is removed either way.
                                if (File.Exists(staged)) File.Delete(staged);
                                Directory.Delete(temp, true);
                        }
                        // The value only gives the Within call a result.
                        return true;
                }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Resolves links in both paths before comparing, so a link to a folder inside the library
        /// is caught too. Names are compared without case on Windows and macOS.
        /// </summary>
        private string ValidateBackupDestination(string destination)
        {
                var physicalDestination = ResolveLinks(destination);
                var libraryRoot = ResolveLinks(DirectoryPath);
                var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                        ? StringComparison.OrdinalIgnoreCase
                        : StringComparison.Ordinal;
                // The trailing separator keeps siblings apart: with root /lib, /lib/a.zip is
                // refused but /library.zip passes.
                var rootWithSeparator = Path.EndsInDirectorySeparator(libraryRoot)
                        ? libraryRoot
                        : libraryRoot + Path.DirectorySeparatorChar;
                if (physicalDestination.Equals(libraryRoot, comparison)
                        || physicalDestination.StartsWith(rootWithSeparator, comparison))
                        throw new ArgumentException("Choose a backup destination outside the library folder.", "destinationFile");
                return physicalDestination;
        }

        /// <summary>
        /// Re-reads the written zip and requires exactly one entry per collected file plus the
        /// database. Each entry must hash equal to the in-memory bytes or the snapshot file.
        /// </summary>
        private static void VerifyArchive(string archivePath, Dictionary<string, byte[]> contents, string snapshot)
        {
                using var archive = ZipFile.OpenRead(archivePath);
                if (archive.Entries.Count != contents.Count + 1)
                        throw new InvalidDataException("The backup archive is incomplete. The library schema has not been changed.");
                foreach (var (relative, expected) in contents)
                {
                        using var stream = archive.GetEntry(relative)?.Open()
                                ?? throw new InvalidDataException($"The backup archive is missing '{relative}'.");
                        if (!SHA256.HashData(stream).AsSpan().SequenceEqual(SHA256.HashData(expected)))
                                throw new InvalidDataException($"The backup archive could not verify '{relative}'.");
                }
                using var snapshotStream = archive.GetEntry(".belretor/library.db")?.Open()
                        ?? throw new InvalidDataException("The backup archive is missing the library database.");
                using var expectedSnapshot = File.OpenRead(snapshot);
                if (!SHA256.HashData(snapshotStream).AsSpan().SequenceEqual(SHA256.HashData(expectedSnapshot)))
                        throw new InvalidDataException("The backup archive could not verify the library database.");
        }

        /// <summary>
        /// Walks the folder depth first in ordinal name order, so the entry order is stable between
        /// runs. It skips .tmp files and, in the top-level .belretor folder, everything except the
        /// conflicts subfolder.
        /// </summary>
        private IEnumerable<string> BackupFiles(string directory)
        {
                foreach (var entry in Directory.EnumerateFileSystemEntries(directory).Order(StringComparer.Ordinal))
                {
                        var path = files.PathFor(Path.GetRelativePath(DirectoryPath, entry));
                        // Only the library's own top-level .belretor matches, because the relative
                        // path of a deeper folder contains further segments.
                        if (Path.GetRelativePath(DirectoryPath, path).Replace(Path.DirectorySeparatorChar, '/') == ".belretor")
                        {
                                var history = files.PathFor(".belretor", "conflicts");
                                if (Directory.Exists(history))
                                        foreach (var child in BackupFiles(history))
                                                yield return child;
                                continue;
                        }
                        if (Directory.Exists(path))
                        {
                                foreach (var child in BackupFiles(path))
                                        yield return child;
                        }
                        else if (!path.EndsWith(".tmp", StringComparison.Ordinal))
                                yield return path;
                }
        }

        /// <summary>
        /// Rebuilds the path component by component from its root. Each symbolic link is replaced
        /// by its target resolved recursively, so /a/link/b.zip with link pointing to /x becomes
        /// /x/b.zip. Components that do not exist yet have no link target and are kept as written.
        /// Depth counts nested link hops and stops at 40 to end cycles.
        /// </summary>
        private static string ResolveLinks(string path, int depth = 0)
        {
                if (depth > 40) throw new IOException("The backup destination contains too many symbolic links. Choose a regular folder.");
                var root = Path.GetPathRoot(path)!;
                var current = root;
                foreach (var part in path[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
                {
                        current = Path.Combine(current, part);
                        FileSystemInfo info = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
                        if (info.LinkTarget is null) continue;
                        // Only one hop is taken here; the recursive call resolves any further
                        // links and counts the depth.
                        var target = info.ResolveLinkTarget(returnFinalTarget: false)?.FullName ?? throw new IOException("The backup destination contains a broken symbolic link.");
                        current = ResolveLinks(target, depth + 1);
                }
                return Path.GetFullPath(current);
        }

        public Task<IReadOnlyList<LocalBibleEntry>> ListBibleEntriesAsync(Guid seriesId, CancellationToken cancellationToken = default) =>
                Within<IReadOnlyList<LocalBibleEntry>>(() =>
                {
                        RequireReferenceSeries(seriesId);
                        // Ordering by title without case, then by id, gives a stable order when
                        // titles match.
                        return db.Query<BibleRow>("SELECT id Id,series_id SeriesId,entry_type EntryType,title Title,body_markdown BodyMarkdown,aliases Aliases,revision Revision\nFROM bible_entries WHERE series_id=@series ORDER BY title COLLATE NOCASE,id", new { series = seriesId.ToString() }).Select(row => row.Model()).ToList();
                }, cancellationToken);

        public Task<LocalBibleEntry> SaveBibleEntryAsync(LocalBibleDraft draft, CancellationToken cancellationToken = default) =>
                Within(() =>
                {
                        // Nothing is committed if the core step throws; disposing the uncommitted
                        // transaction rolls back the insert or update and its outbox row.
                        using var t = db.BeginTransaction();
                        var saved = SaveBibleEntryCore(draft, t);
                        t.Commit();
                        return saved;
                }, cancellationToken);

        /// <summary>
        /// Optimistic save: a new entry starts at revision 1, and an edit must name the revision it
        /// was read at. For example, with expected revision 3 the update writes 4 only where
        /// revision is still 3; if another save already made it 4, no row matches and the save
        /// throws.
        /// </summary>
        private LocalBibleEntry SaveBibleEntryCore(LocalBibleDraft draft, SqliteTransaction transaction)
        {
                RequireReferenceSeries(draft.SeriesId);
                ValidateTitle(draft.Title);
                // Length is checked on the untrimmed title, but the trimmed title is what is
                // stored and returned.
                if (draft.Title.Length > 240 || draft.EntryType is not ("character" or "place" or "lore"))
                        throw new ArgumentException("Choose Character, Place or Lore, and a name up to 240 characters.");
                if (draft.BodyMarkdown is null || draft.Aliases is null || draft.Aliases.Length > 4000)
                        throw new ArgumentException("Aliases must be at most 4,000 characters; notes must contain text or be empty.");
                var id = draft.Id ?? Guid.NewGuid();
                // checked turns an overflowing revision into an exception instead of a wrapped
                // value.
                var revision = draft.Id is null ? 1 : checked(draft.ExpectedRevision + 1);
                var row = new { id = id.ToString(), series = draft.SeriesId.ToString(), kind = draft.EntryType, title = draft.Title.Trim(), body = draft.BodyMarkdown, aliases = draft.Aliases, revision, expected = draft.ExpectedRevision };
                if (draft.Id is null)
                {
                        db.Execute("INSERT INTO bible_entries(id,series_id,entry_type,title,body_markdown,aliases,revision) VALUES(@id,@series,@kind,@title,@body,@aliases,@revision)", row, transaction);
                }
                else if (db.Execute("UPDATE bible_entries SET entry_type=@kind,title=@title,body_markdown=@body,aliases=@aliases,revision=@revision\nWHERE id=@id AND series_id=@series AND revision=@expected", row, transaction) != 1)
                {
                        throw new InvalidDataException("This reference changed or belongs to another series. Reopen it before saving; nothing was overwritten.");
                }
                // The outbox row carries the new revision so consumers can tell successive saves
                // of one entry apart.
                db.Execute("INSERT INTO change_outbox(operation_id,chapter_id,object_id,revision,kind,created_at)\nVALUES(@operation,NULL,@id,@revision,'bible-saved',@now)", new { operation = Guid.NewGuid().ToString(), row.id, revision, now = DateTimeOffset.UtcNow.ToString("O") }, transaction);
                return new LocalBibleEntry(id, draft.SeriesId, draft.EntryType, row.title, draft.BodyMarkdown, draft.Aliases, revision);
        }

        private void RequireReferenceSeries(Guid seriesId)
        {
                // Exactly one matching row is required; zero means the series does not belong to
                // this library.
                if (db.ExecuteScalar<int>("SELECT count(*) FROM series WHERE id=@id", new { id = seriesId.ToString() }) != 1)
                        throw new KeyNotFoundException("That series is not in this library.");
        }

        /// <summary>
        /// A run stored as running that is not active is reported as interrupted, without changing
        /// what is stored. Runs are listed newest first, and ties are ordered by id.
        /// </summary>
        public Task<IReadOnlyList<LocalBookAnalysisRun>> ListBookAnalysisRunsAsync(Guid bookId, CancellationToken cancellationToken = default) =>
                Within<IReadOnlyList<LocalBookAnalysisRun>>(() => ReadContinuityRecords<LocalBookAnalysisRun>("book-analysis-run", "book_id", bookId)
                        .Select(r => r.State == "running" && !IsActiveContinuityRun("book-analysis-run", r.Id) ? r with { State = "interrupted" } : r)
                        .OrderByDescending(r => r.CreatedAt).ThenBy(r => r.Id).ToArray(), cancellationToken);
        public Task<IReadOnlyList<LocalBookAnalysisChunk>> ListBookAnalysisChunksAsync(Guid runId, CancellationToken cancellationToken = default) =>
                Within<IReadOnlyList<LocalBookAnalysisChunk>>(() =>
                {
                        var run = FindContinuity<LocalBookAnalysisRun>("book-analysis-run", runId) ?? throw new InvalidDataException("Unknown analysis run.");
                        // Chunks are read by the run's book, then filtered to this run and ordered
                        // by their position in the run's plan. A chunk missing from the plan gets
                        // index -1 and sorts first.
                        return ReadContinuityRecords<LocalBookAnalysisChunk>("book-analysis-chunk", "book_id", run.BookId).Where(x => x.RunId == runId).OrderBy(x => run.Plan.ToList().FindIndex(p => p.Id == x.Id)).ToArray();
                }, cancellationToken);

}
