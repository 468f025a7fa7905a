/*
 * Reads all sync records, and applies a batch of records along with expected hashes keyed by
 * string, returning an apply result.
 */
namespace Belretor.Core.Cloud;

public interface ICloudSyncLibrary
{
    Task<IReadOnlyList<CloudSyncRecord>> ReadSyncRecordsAsync(CancellationToken cancellationToken = default);
    Task<CloudLocalApplyResult> ApplySyncRecordsAsync(IReadOnlyList<CloudSyncRecord> records,
        IReadOnlyDictionary<string, string> expectedHashes, CancellationToken cancellationToken = default);
}
