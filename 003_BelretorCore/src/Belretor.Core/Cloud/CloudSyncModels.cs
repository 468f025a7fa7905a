/*
 * Describes the data exchanged when syncing a library with the cloud. Each record carries a
 * SHA-256 hash of its payload. A mutation pairs a record with the hash it was based on, and a push
 * groups mutations under one operation id. State and results return the cursor, the records and
 * any conflicts.
 */
using System.Security.Cryptography;
using System.Text;

namespace Belretor.Core.Cloud;

public sealed record CloudSyncRecord(string Key, string Kind, string Payload, string Hash, bool Deleted = false)
{
    /// <summary>
    /// The payload is hashed as UTF-8 bytes and returned as 64 lowercase hex characters.
    /// </summary>
    public static string ContentHash(string payload)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();

    /// <summary>
    /// Deleted records drop their payload to empty, so every tombstone hashes the same, whatever
    /// payload was passed in.
    /// </summary>
    public static CloudSyncRecord Create(string key, string kind, string payload, bool deleted = false)
        => new(key, kind, deleted ? "" : payload, ContentHash(deleted ? "" : payload), deleted);
}

public sealed record CloudSyncMutation(CloudSyncRecord Record, string BaseHash);

public sealed record CloudSyncPush(Guid OperationId, string Title, IReadOnlyList<CloudSyncMutation> Mutations);

public sealed record CloudSyncState(
    Guid LibraryId, string Title, long Cursor, IReadOnlyList<CloudSyncRecord> Records, DateTimeOffset? BackedUpAt)
{
    public int ProtocolVersion { get; init; } = 1;
}

public sealed record CloudSyncPushResult(
    bool Applied, CloudSyncState State, IReadOnlyList<string> Conflicts)
{
    public bool Minimal { get; init; }
}
