/*
 * Runs a three-way merge between a library folder and its Cloud copy, using a per-folder
 * checkpoint file of record hashes that both sides last agreed on. SyncAsync compares each key's
 * local, Cloud and agreed hash, pushes local changes, hands Cloud changes to the caller's apply
 * callback, and collects conflicts. It writes the checkpoint back after every run. ResolveAsync
 * writes one side's version of a conflict over the other side and marks it agreed. PrepareRestore
 * and SeedReplicaAsync prepare restored snapshots, either as a replica of the library or as a
 * separate library.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Belretor.Core.Cloud;
using Belretor.Core.Library;

namespace Belretor.Desktop.Cloud;

/// <summary>What happens to a chapter another computer changed: it waits for the author's choice.</summary>
public enum CloudAuthorChoice { Hold }

/// <summary>
/// Merges a library folder with its Cloud copy. A checkpoint per folder keeps the record hashes both sides last
/// agreed on: a change on one side moves across, and Cloud refuses a push whose base hash is stale, which makes
/// that record a conflict for the author to resolve.
/// </summary>
public sealed class CloudSyncCoordinator(ICloudApi api, string checkpoints)
{
    /// <summary>
    /// ETag comes from the last Cloud read, and Hashes maps a record key to its agreed hash. A key
    /// that is absent from Hashes was agreed to be absent or deleted.
    /// </summary>
    private sealed record Checkpoint(string? ETag, DateTimeOffset? BackedUpAt, Dictionary<string, string> Hashes);

    /// <summary>
    /// Returns the backup time, each conflict once, and whether incoming records were deferred.
    /// </summary>
    public async Task<CloudSyncOutcome> SyncAsync(
        Guid authorId, Guid libraryId, string title, ICloudSyncLibrary library,
        Func<IReadOnlyList<CloudSyncRecord>, IReadOnlyDictionary<string, string>, CancellationToken, Task<CloudLocalApplyResult?>> apply,
        CancellationToken ct, CloudAuthorChoice choice = CloudAuthorChoice.Hold)
    {
        // The folder path is part of the checkpoint name, so two folders of the same library keep
        // separate checkpoints.
        var path = CheckpointPath(authorId, libraryId, (library as ILocalLibrary)?.DirectoryPath);
        var checkpoint = await ReadAsync(path, ct);
        var hashes = checkpoint.Hashes;
        var read = await api.ReadForSyncAsync(libraryId, checkpoint.ETag, ct);
        // When Cloud answers not modified, cloud stays null, and each key's Cloud hash below falls
        // back to the agreed hash.
        var cloud = read.NotModified ? null : ByKey(read.State.Records);
        var local = ByKey(await library.ReadSyncRecordsAsync(ct));
        var backedUp = read.NotModified ? checkpoint.BackedUpAt : read.State.BackedUpAt;
        var pushes = new List<CloudSyncMutation>();
        var incoming = new List<CloudSyncRecord>();
        var conflicts = new List<string>();
        // Agreed keys are included so that a record deleted on one side still gets compared.
        // Ordinal order makes the pass deterministic.
        foreach (var key in local.Keys.Union(cloud?.Keys ?? Enumerable.Empty<string>()).Union(hashes.Keys).Order(StringComparer.Ordinal).ToArray())
        {
            // An empty string stands for a record that is missing or deleted.
            var agreed = hashes.GetValueOrDefault(key, "");
            var mine = Hash(local.GetValueOrDefault(key));
            var theirs = cloud is null ? agreed : Hash(cloud.GetValueOrDefault(key));
            // Example with agreed "a": mine "b" and theirs "a" pushes mine with base "a"; mine "a"
            // and theirs "c" holds a chapter as a conflict, otherwise takes Cloud's version; mine
            // "b" and theirs "c" pushes, and Cloud refuses the stale base.
            if (mine == theirs) Agree(hashes, key, mine);
            else if (mine != agreed) pushes.Add(new(Live(local, key), agreed));
            else if (choice == CloudAuthorChoice.Hold && Kind(key) == "chapter") conflicts.Add(key);
            else incoming.Add(Live(cloud!, key));
        }

        // A refused push drops its conflicting keys and retries the rest once, so there are at
        // most two attempts.
        for (var attempt = 0; attempt < 2 && pushes.Count > 0; attempt++)
        {
            var result = await api.PushAsync(libraryId, new(Guid.NewGuid(), title, pushes.ToArray()), ct);
            // The returned Cloud state is merged into cloud, creating it after a not-modified
            // read, so conflict reports can show the remote version.
            foreach (var record in result.State.Records) (cloud ??= new(StringComparer.Ordinal))[record.Key] = record;
            if (result.Applied)
            {
                // A pushed tombstone hashes to empty, so Agree removes its key.
                foreach (var mutation in pushes) Agree(hashes, mutation.Record.Key, Hash(mutation.Record));
                backedUp = result.State.BackedUpAt;
                break;
            }
            conflicts.AddRange(result.Conflicts);
            // If every push conflicted, the list is empty and the loop ends.
            pushes.RemoveAll(mutation => result.Conflicts.Contains(mutation.Record.Key));
        }
        // Records that name a held chapter wait with it.
        incoming.RemoveAll(record => conflicts.Any(key => Kind(key) == "chapter" && record.Payload.Contains(Id(key), StringComparison.Ordinal)));

        // deferred is set when apply returns null. The incoming records then stay unagreed and are
        // offered again on the next sync.
        var deferred = false;
        if (incoming.Count > 0)
        {
            // The local side receives the agreed base hash for each incoming key that has one, so
            // it can detect a local change made during the sync.
            var expected = incoming.Where(record => hashes.GetValueOrDefault(record.Key, "") != "")
                .ToDictionary(record => record.Key, record => hashes[record.Key], StringComparer.Ordinal);
            var applied = await apply(incoming, expected, ct);
            if (applied is null) deferred = true;
            else if (applied.Conflicts.Count > 0) conflicts.AddRange(applied.Conflicts);
            else foreach (var record in incoming) Agree(hashes, record.Key, Hash(record));
        }

        // Only a read taken in whole may answer "not modified" next time.
        await WriteAsync(path, new(conflicts.Count == 0 && !deferred ? read.ETag : null, backedUp, hashes), ct);
        // The last flag is true when the local copy still matches the agreed hash, meaning only
        // Cloud changed that record.
        return new(backedUp, conflicts.Distinct(StringComparer.Ordinal).Select(key => new CloudConflict(key,
            local.GetValueOrDefault(key), cloud?.GetValueOrDefault(key),
            Hash(local.GetValueOrDefault(key)) == hashes.GetValueOrDefault(key, ""))).ToArray(), deferred);
    }

    /// <summary>Applies the author's choice; a removed version takes the records that name it along.</summary>
    public async Task ResolveAsync(Guid authorId, Guid libraryId, string title, ICloudSyncLibrary library,
        CloudConflict conflict, bool keepLocal, CancellationToken ct)
    {
        var path = CheckpointPath(authorId, libraryId, (library as ILocalLibrary)?.DirectoryPath);
        var checkpoint = await ReadAsync(path, ct);
        // A full, unconditional read is made, because the push base must be Cloud's current hash.
        var cloud = ByKey((await api.ReadAsync(libraryId, ct)).Records);
        var local = ByKey(await library.ReadSyncRecordsAsync(ct));
        // A chosen side that is missing or deleted becomes a tombstone for the key.
        var chosen = (keepLocal ? conflict.Local : conflict.Remote) is { Deleted: false } record ? record : Tombstone(conflict.Key);
        // destination is the side being overwritten: Cloud when the local version is kept, local
        // otherwise.
        var destination = keepLocal ? cloud : local;
        IEnumerable<CloudSyncRecord> records = ContinuityDecisionResolution.Expand(conflict.Key, [chosen], keepLocal ? local : cloud, destination);
        // Deleting also tombstones every live destination record whose payload contains the
        // deleted record's id.
        if (chosen.Deleted)
            records = records.Concat(destination.Values.Where(other => !other.Deleted && other.Key != chosen.Key &&
                other.Payload.Contains(Id(chosen.Key), StringComparison.Ordinal)).Select(other => Tombstone(other.Key)));
        // Only the first record for each key is kept.
        var decided = records.DistinctBy(r => r.Key).ToArray();
        if (keepLocal)
        {
            // Each record's base is Cloud's current hash, so a change made on another computer
            // since the read is refused.
            var result = await api.PushAsync(libraryId, new(Guid.NewGuid(), title,
                decided.Select(r => new CloudSyncMutation(r, Hash(cloud.GetValueOrDefault(r.Key)))).ToArray()), ct);
            if (!result.Applied)
                throw new InvalidOperationException("Cloud changed again on another computer. Sync, then choose again; nothing was replaced.");
        }
        else
        {
            // Expected hashes come from the local copy just read, so a local edit made since then
            // counts as a conflict.
            var applied = await library.ApplySyncRecordsAsync(decided, decided.Where(r => local.ContainsKey(r.Key))
                .ToDictionary(r => r.Key, r => local[r.Key].Hash, StringComparer.Ordinal), ct);
            if (applied.Conflicts.Count > 0)
                throw new InvalidOperationException("This computer's copy changed before the Cloud version arrived. Sync, then choose again.");
        }
        foreach (var r in decided) Agree(checkpoint.Hashes, r.Key, Hash(r));
        // The ETag is dropped, so the next sync reads Cloud in full.
        await WriteAsync(path, checkpoint with { ETag = null }, ct);
    }

    /// <summary>Records a restored folder as a replica that agrees with the Cloud state it came from.</summary>
    public Task SeedReplicaAsync(Guid authorId, CloudSyncState state, string destination, CancellationToken ct) =>
        WriteAsync(CheckpointPath(authorId, state.LibraryId, destination), new(null, state.BackedUpAt,
            state.Records.Where(r => !r.Deleted).ToDictionary(r => r.Key, r => r.Hash, StringComparer.Ordinal)), ct);

    /// <summary>
    /// The latest snapshot restores as a replica of its library; an older one becomes a library of its own, so
    /// syncing it never overwrites newer Cloud work.
    /// </summary>
    public static CloudSyncState PrepareRestore(CloudSyncState snapshot, CloudSyncState current)
    {
        if (snapshot.LibraryId != current.LibraryId)
            throw new InvalidDataException("The snapshot belongs to another Cloud library.");
        // An equal cursor marks the latest snapshot, which is returned unchanged.
        if (snapshot.Cursor == current.Cursor) return snapshot;
        // An older snapshot drops its tombstones, and every occurrence of the old library id in
        // payloads is replaced by the new id.
        var id = Guid.NewGuid();
        return snapshot with
        {
            LibraryId = id, Cursor = 0, BackedUpAt = null,
            Records = snapshot.Records.Where(r => !r.Deleted).Select(r => CloudSyncRecord.Create(r.Key, r.Kind,
                r.Payload.Replace(snapshot.LibraryId.ToString(), id.ToString(), StringComparison.Ordinal))).ToArray()
        };
    }

    /// <summary>
    /// The file name joins the author id and library id in N format with the first 16 hex
    /// characters of a SHA-256 of the full folder path, trimmed of its trailing separator. A null
    /// folder hashes an empty string.
    /// </summary>
    private string CheckpointPath(Guid authorId, Guid libraryId, string? folder) => Path.Combine(checkpoints,
        $"{authorId:N}-{libraryId:N}-{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            folder is null ? "" : Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)))))[..16]}.json");

    private static async Task<Checkpoint> ReadAsync(string path, CancellationToken ct)
    {
        // With no checkpoint yet, nothing has been agreed and there is no ETag.
        if (!File.Exists(path)) return new(null, null, new(StringComparer.Ordinal));
        var read = JsonSerializer.Deserialize<Checkpoint>(await File.ReadAllTextAsync(path, ct))
            ?? throw new InvalidDataException("The Cloud checkpoint could not be read.");
        // The dictionary is rebuilt with an ordinal comparer, matching the key comparisons made
        // elsewhere.
        return read with { Hashes = new(read.Hashes, StringComparer.Ordinal) };
    }

    private static async Task WriteAsync(string path, Checkpoint checkpoint, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The checkpoint is written to a temporary file and then moved over the old one, so an
        // interrupted write leaves the previous checkpoint whole.
        var next = path + ".tmp";
        await File.WriteAllTextAsync(next, JsonSerializer.Serialize(checkpoint), ct);
        File.Move(next, path, overwrite: true);
    }

    /// <summary>
    /// Duplicate keys make ToDictionary throw.
    /// </summary>
    private static Dictionary<string, CloudSyncRecord> ByKey(IEnumerable<CloudSyncRecord> records) =>
        records.ToDictionary(r => r.Key, StringComparer.Ordinal);

    private static string Hash(CloudSyncRecord? record) => record is null or { Deleted: true } ? "" : record.Hash;

    private static void Agree(Dictionary<string, string> hashes, string key, string hash)
    {
        // An empty hash removes the key, so deleted or missing records are never stored as agreed.
        if (hash.Length == 0) hashes.Remove(key); else hashes[key] = hash;
    }

    private static CloudSyncRecord Live(Dictionary<string, CloudSyncRecord> records, string key) =>
        records.GetValueOrDefault(key) is { Deleted: false } record ? record : Tombstone(key);

    private static CloudSyncRecord Tombstone(string key) => CloudSyncRecord.Create(key, Kind(key), "", true);

    /// <summary>
    /// Keys take the form kind/id, for example "chapter/x" gives "chapter". A key without '/'
    /// throws here and in Id.
    /// </summary>
    private static string Kind(string key) => key[..key.IndexOf('/')];

    private static string Id(string key) => key[(key.IndexOf('/') + 1)..];
}
