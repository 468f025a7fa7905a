/*
 * Applies batches of cloud sync records to a local library, and restores a whole cloud library
 * into a new folder. ApplySyncRecordsAsync checks every incoming record against local state first.
 * It refuses records whose local run is still running, or whose local hash has moved away from the
 * hash the caller expected, and it keeps the refused cloud versions as conflict files. When
 * nothing conflicts, StageCloudApply writes a journal of the desired records, the previous records
 * and the prior file hashes. RecoverCloudPending then replays that journal onto chapter and asset
 * files and writes the metadata; it deletes the journal only at the end, so it can replay an
 * interrupted apply. RestoreCloudAsync runs this same path inside a staging folder.
 */
using Dapper;
using Belretor.Core.Cloud;
using Belretor.Core.Library;
using System.Text.Json;

namespace Belretor.Persistence.Sqlite;

public sealed partial class LocalLibrary : ILocalAgentLibrary, ILocalBookAnalysisLibrary, ICloudSyncLibrary,
    ILocalContinuityLibrary, ILocalConversationLibrary, ILocalLibrary, IAsyncDisposable, ILocalDerivedChangeSource,
    ILocalKnowledgeLibrary, ILocalProposalQueueLibrary, ILocalAgentProposalLibrary, ILocalProposalReviewLibrary,
    ILocalSeriesGuidanceLibrary
{
    /// <summary>
    /// Returns the keys that could not be applied; an empty list means the whole batch was applied.
    /// Any single conflict stops the batch before anything is written, so the apply is all or
    /// nothing.
    /// </summary>
    public Task<CloudLocalApplyResult> ApplySyncRecordsAsync(
        IReadOnlyList<CloudSyncRecord> records,
        IReadOnlyDictionary<string, string> expectedHashes,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(expectedHashes);
        var incoming = records.ToArray();
        var expected = new Dictionary<string, string>(expectedHashes, StringComparer.Ordinal);
        foreach (var record in incoming)
        {
            ValidateSyncRecord(record);
            // A deleted conversation has no turn to decode, so only live conversations are checked
            // against this library's id.
            if (!record.Deleted && record.Kind == "conversation" &&
                Decode<LocalAgentTurn>(record).EffectiveScope.LibraryId != Info.Id)
                throw new InvalidDataException("The conversation belongs to another library.");
        }
        // Duplicate keys would make the later dictionary updates depend on batch order, so they
        // are rejected.
        if (incoming.Select(x => x.Key).Distinct(StringComparer.Ordinal).Count() != incoming.Length)
            throw new InvalidDataException("The sync batch contains duplicate records.");
        return Within(() =>
        {
            var current = ReadSyncRecords().ToDictionary(x => x.Key, StringComparer.Ordinal);
            var conflicts = new List<string>();
            foreach (var next in incoming)
            {
                // On a new key, existing stays null, so every existing?.Hash comparison below
                // counts as changed unless the incoming hash is also null.
                current.TryGetValue(next.Key, out var existing);
                if (next.Kind == "conversation" && existing?.Hash != next.Hash)
                {
                    var payload = db.ExecuteScalar<string>(
                        "SELECT payload FROM agent_turns WHERE id=@id",
                        new { id = next.Key[13..] });
                    // A turn that is still running locally must not be overwritten. The cloud copy
                    // is kept as a conflict file and this record skips the hash check below.
                    if (payload != null && ReadAgentTurn(payload).State == "running")
                    {
                        conflicts.Add(next.Key);
                        PreserveCloudConflict(next);
                        continue;
                    }
                }
                if ((next.Kind == "book-analysis-run" ||
                    next.Kind == "book-analysis-chunk") && existing?.Hash != next.Hash)
                {
                    // A chunk key carries no run id, so the run comes from the local chunk. A
                    // chunk that is new locally gets Guid.Empty.
                    var run = next.Kind == "book-analysis-run"
                        ? Guid.Parse(next.Key[(next.Kind.Length + 1)..])
                        : existing is null ? Guid.Empty : Decode<LocalBookAnalysisChunk>(existing).RunId;
                    if (IsActiveContinuityRun("book-analysis-run", run))
                    {
                        conflicts.Add(next.Key);
                        PreserveCloudConflict(next);
                        continue;
                    }
                }
                if (next.Kind == "pulse-run" && existing?.Hash != next.Hash)
                {
                    var payload = db.ExecuteScalar<string>(
                        "SELECT payload FROM continuity_records WHERE id=@id AND kind='pulse-run'",
                        new { id = next.Key[10..] });
                    // The run is refused only when it is active and its stored payload also
                    // reports "running". Both conditions must hold.
                    if (IsActiveContinuityRun(next.Kind, Guid.Parse(next.Key[10..])) &&
                        payload != null &&
                        (JsonSerializer.Deserialize<LocalPulseRun>(payload)?.State == "running"))
                    {
                        conflicts.Add(next.Key);
                        PreserveCloudConflict(next);
                        continue;
                    }
                }
                if (next.Kind == "timeline-run" && existing?.Hash != next.Hash)
                {
                    var payload = db.ExecuteScalar<string>(
                        "SELECT payload FROM continuity_records WHERE id=@id AND kind='timeline-run'",
                        new { id = next.Key[13..] });
                    if (IsActiveContinuityRun(next.Kind, Guid.Parse(next.Key[13..])) &&
                        payload != null &&
                        (JsonSerializer.Deserialize<LocalTimelineRun>(payload)?.State == "running"))
                    {
                        conflicts.Add(next.Key);
                        PreserveCloudConflict(next);
                        continue;
                    }
                }
                // Optimistic check: the local hash must still equal the hash the caller based its
                // change on. With no expected entry, originalHash is null, so only a key missing
                // locally passes. For example, local "A", expected "A", incoming "B" applies;
                // local "C" with expected "A" conflicts.
                if (existing?.Hash != next.Hash || next.Deleted)
                {
                    expected.TryGetValue(next.Key, out var originalHash);
                    if (existing?.Hash != originalHash)
                    {
                        conflicts.Add(next.Key);
                        PreserveCloudConflict(next);
                    }
                }
            }
            if (conflicts.Count > 0)
                return new CloudLocalApplyResult(conflicts);
            // Snapshot of the local records before the batch; StageCloudApply uses it as the
            // baseline for file hashes.
            var previous = current.Values.ToArray();
            // The local versions of records that the batch deletes; they are kept as conflict
            // copies before they are removed.
            var tombstones = incoming.Where(record => record.Deleted)
                .Select(record => current.GetValueOrDefault(record.Key)).OfType<CloudSyncRecord>().ToArray();
            foreach (var record in incoming)
                if (record.Deleted) current.Remove(record.Key);
                else current[record.Key] = record;
            var desired = current.Values.OrderBy(
                x => x.Key, StringComparer.Ordinal).ToArray();
            ValidateSyncGraph(desired, Info.Id);
            // Deleted incoming records are added back here because they were removed from desired
            // but still count for the thread tombstone check.
            ConversationRecords.ValidateThreadTombstones(desired.Concat(
                incoming.Where(record => record.Deleted)));
            foreach (var record in tombstones)
                PreserveCloudConflict(record);
            // Files edited outside the library since the previous sync show up here as conflicts,
            // and then no journal is written.
            var remaining = StageCloudApply(desired, previous);
            if (remaining.Count > 0)
                return new CloudLocalApplyResult(remaining);
            // The journal just written is replayed at once; the same method also replays a journal
            // left behind by an interrupted apply.
            return new CloudLocalApplyResult(RecoverCloudPending());
        }, cancellationToken);
    }

    public static async Task<LocalLibrary> RestoreCloudAsync(
        string directoryPath, CloudSyncState state,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Only protocol version 1 is accepted.
        if (state.ProtocolVersion != 1)
            throw new InvalidDataException("This cloud library protocol is unsupported. Update Belretor before restoring it.");
        if (state.LibraryId == Guid.Empty)
            throw new InvalidDataException("The cloud library identity is invalid.");
        ValidateTitle(state.Title);
        var records = state.Records.ToArray();
        foreach (var record in records) ValidateSyncRecord(record);
        if (records.Select(x => x.Key).Distinct(StringComparer.Ordinal).Count() != records.Length)
            throw new InvalidDataException("The cloud library contains duplicate identities.");
        // Tombstones are validated across all records, but the graph is validated only for live
        // records, because only live records are restored.
        ConversationRecords.ValidateThreadTombstones(records);
        var live = records.Where(x => !x.Deleted).ToArray();
        ValidateSyncGraph(live, state.LibraryId);
        var target = NormaliseDirectory(directoryPath);
        if (Directory.Exists(target) || File.Exists(target))
            throw new IOException("Restore into a new folder. The chosen folder already exists.");
        var parent = Path.GetDirectoryName(target)!;
        // Staging is a sibling of the target, so the final Directory.Move stays inside the same
        // parent folder.
        var staging = Path.Combine(parent, ".belretor-restore-" + Guid.NewGuid().ToString("N"));
        var safety = new LibraryFiles(target);
        safety.PathFor();
        try
        {
            // The created library is given the cloud library's id and title by rewriting
            // library.json before it is reopened.
            await using (var empty = await CreateAsync(staging, state.Title, cancellationToken).ConfigureAwait(false))
                empty.files.WriteAtomic(empty.files.PathFor("library.json"),
                    JsonSerializer.Serialize(new LocalLibraryInfo(state.LibraryId, state.Title,
                        1)), true);
            var library = await OpenAsync(staging, cancellationToken).ConfigureAwait(false);
            await using (library)
            {
                // Empty expected hashes never conflict here, because no record exists yet. The
                // returned result is not inspected; the read-back comparison below verifies the
                // outcome instead.
                await library.ApplySyncRecordsAsync(
                    live, new Dictionary<string, string>(), cancellationToken).ConfigureAwait(false);
                var restored = await library.ReadSyncRecordsAsync(cancellationToken).ConfigureAwait(false);
                // Restored records must equal the live records exactly and in key order, since
                // ReadSyncRecordsAsync is compared element by element.
                if (!live.OrderBy(x => x.Key, StringComparer.Ordinal).SequenceEqual(restored))
                    throw new InvalidDataException("The cloud restore did not match the verified records.");
            }
            cancellationToken.ThrowIfCancellationRequested();
            safety.PathFor();
            // The folder appears under the target name only after verification. The staging name
            // is random, so a failed restore leaves nothing under the target.
            Directory.Move(staging, target);
            return await OpenAsync(target, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // After a successful move, staging no longer exists. This delete only removes a
            // restore that failed or was cancelled.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }

    private void PreserveCloudConflict(CloudSyncRecord record)
    {
        // A deletion has no content to keep.
        if (record.Deleted) return;
        if (record.Kind == "chapter")
        {
            var item = Decode<SyncChapter>(record);
            files.Conflict(item.Id, item.BodyMarkdown, item.Title, "cloud-" + record.Hash);
        }
        else if (record.Kind == "bible")
        {
            var item = Decode<SyncBible>(record);
            files.Conflict(item.Id, item.BodyMarkdown, item.Title, "cloud-" + record.Hash);
        }
        // Asset keys are reduced with ContentHash; other keys drop the kind prefix and separator.
        var stem = record.Kind == "asset" ? CloudSyncRecord.ContentHash(record.Key) :
            record.Key[(record.Kind.Length + 1)..];
        var exact = files.PathFor(".belretor", "conflicts", $"{stem}-cloud-{record.Hash}.{record.Kind}.json");
        // The same cloud hash with the same payload is written once. A different payload under an
        // existing name gets a random Guid name so the earlier copy is never overwritten.
        if (File.Exists(exact) && LibraryFiles.Read(exact) != record.Payload)
            exact = files.PathFor(".belretor", "conflicts",
                $"{stem}-cloud-{Guid.NewGuid()}.{record.Kind}.json");
        if (!File.Exists(exact)) files.WriteAtomic(exact, record.Payload, false);
    }

    private IReadOnlyList<string> StageCloudApply(
        IReadOnlyList<CloudSyncRecord> desired, IReadOnlyList<CloudSyncRecord> previous)
    {
        // Maps each file path to the hash of the bytes the previous records describe; a path with
        // no previous file is missing and reads as null.
        var previousFiles = SyncFiles(previous).ToDictionary(x => x.Path, x => ByteHash(x.Bytes), StringComparer.Ordinal);
        var before = new List<CloudFileBefore>();
        var conflicts = new List<string>();
        foreach (var desiredFile in SyncFiles(desired))
        {
            previousFiles.TryGetValue(desiredFile.Path, out var oldHash);
            var path = files.PathFor(desiredFile.Path);
            var current = File.Exists(path) ? FileHash(path) : null;
            // The disk file must match either the previous sync or the target. For example, a
            // missing file (null) with no previous entry (null) passes, but a chapter edited by
            // hand since the last sync fails.
            if (current != oldHash && current != ByteHash(desiredFile.Bytes))
            {
                PreserveCloudConflict(desiredFile.Record);
                conflicts.Add(desiredFile.Record.Key);
            }
            // Every desired path is recorded, even when oldHash is null; RecoverCloudPending
            // treats a missing path as a corrupt journal.
            before.Add(new CloudFileBefore(desiredFile.Path, oldHash));
        }
        if (conflicts.Count > 0)
            return conflicts;
        files.WriteAtomic(files.PathFor(".belretor", CloudJournal), JsonSerializer.Serialize(
            new CloudApplyJournal(desired, previous, before)), false);
        return [];
    }

    private static IEnumerable<(CloudSyncRecord Record, string Path, byte[] Bytes)> SyncFiles(
        IReadOnlyList<CloudSyncRecord> records)
    {
        // Books are indexed by id so each chapter's path can be built from its book. A chapter
        // whose book is missing from the same records makes the indexer throw.
        var books = records.Where(x => x.Kind == "book").Select(Decode<SyncBook>)
            .ToDictionary(x => x.Id);
        // Only chapters and assets become files; other kinds yield nothing. The sequence is lazy
        // and decodes again on each enumeration.
        foreach (var record in records)
            if (record.Kind == "chapter")
            {
                var item = Decode<SyncChapter>(record);
                yield return (record, SyncChapterPath(item, books[item.BookId]), LibraryFiles.Encode(item.BodyMarkdown));
            }
            else if (record.Kind == "asset")
            {
                var item = Decode<SyncAsset>(record);
                yield return (record, item.Path, item.Bytes);
            }
    }

    private IReadOnlyList<string> RecoverCloudPending()
    {
        var journalPath = files.PathFor(".belretor", CloudJournal);
        if (!File.Exists(journalPath)) return [];
        EnsurePublishingCloudSupported();
        CloudApplyJournal journal;
        try
        {
            journal = JsonSerializer.Deserialize<CloudApplyJournal>(LibraryFiles.Read(journalPath))
                ?? throw new JsonException();
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The pending cloud application journal is invalid. Keep this library and restore a backup into a new folder.", exception);
        }
        ValidateSyncGraph(journal.Records, Info.Id);
        ValidateSyncGraph(journal.Previous, Info.Id);
        // Previous records that the journal drops are kept as conflict copies; the exact-name
        // check in PreserveCloudConflict keeps a replay from duplicating them.
        var retained = journal.Records.Select(record => record.Key).ToHashSet(StringComparer.Ordinal);
        foreach (var record in journal.Previous.Where(record => !retained.Contains(record.Key) && !record.Deleted))
            PreserveCloudConflict(record);
        var before = journal.Before.ToDictionary(x => x.Path, x => x.Hash, StringComparer.Ordinal);
        try
        {
            foreach (var (record, relative, desiredBytes) in SyncFiles(journal.Records))
            {
                var path = files.PathFor(relative);
                var nextHash = ByteHash(desiredBytes);
                if (!before.TryGetValue(relative, out var oldHash))
                    throw new InvalidDataException("The pending cloud journal is missing a file checksum.");
                string? FileIdentity() => File.Exists(path) ? FileHash(path) : null;
                void EnsureUnchanged()
                {
                    var current = FileIdentity();
                    if (current != oldHash && current != nextHash)
                        throw new CloudFileConflictException(record.Key);
                }
                // A file that already holds the target bytes is skipped, which makes replaying the
                // same journal after an interruption safe.
                if (FileIdentity() == nextHash) continue;
                EnsureUnchanged();
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                files.PathFor(relative);
                var temporary = files.PathFor(relative + "." + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    // Bytes are written to a fresh temporary file and flushed to disk, then moved
                    // over the target, so a reader never sees a partly written file.
                    using (var output = new FileStream(temporary, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None))
                    {
                        output.Write(desiredBytes);
                        output.Flush(true);
                    }
                    ChapterReplacementStaged?.Invoke();
                    // The file is checked again after staging because it may have changed while
                    // the temporary copy was written.
                    EnsureUnchanged();
                    File.Move(temporary, files.PathFor(relative), true);
                }
                finally
                {
                    // The temporary file remains only when the move did not happen.
                    if (File.Exists(temporary)) File.Delete(temporary);
                }
            }
        }
        catch (CloudFileConflictException exception)
        {
            // Reports every file this journal meant to change, plus the conflicting key, because
            // the rollback undoes all of them.
            var affected = SyncFiles(journal.Records).Where(item =>
                before.GetValueOrDefault(item.Path) != ByteHash(item.Bytes)).Select(item => item.Record.Key)
                .Append(exception.Key).Distinct(StringComparer.Ordinal).ToArray();
            RollbackCloudApply(journal);
            File.Delete(journalPath);
            return affected;
        }
        // Metadata is written only after all files are in place.
        WriteCloudMetadata(journal.Records);
        // Before holds exactly the desired paths, so any asset path missing from it is no longer
        // wanted and is deleted.
        foreach (var stale in SyncAssetPaths().Where(
            id => !before.ContainsKey(id)).ToArray()) File.Delete(files.PathFor(stale));
        // The journal is removed last. Any earlier interruption leaves it behind for the next
        // replay.
        File.Delete(journalPath);
        return [];
    }
}
