namespace Belretor.Core.Cloud;

using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Where a cloud object lives in the bucket.
///
/// <c>cloud/{authorId}/{libraryId}/snapshots/{snapshotId}.bin</c>
/// <c>cloud/{authorId}/{libraryId}/records/{sha256Hex(key)}.bin</c> — latest version of a record
/// <c>cloud/{authorId}/{libraryId}/deltas/{cursor}.bin</c> — the change that raised the cursor to {cursor}
///
/// Every object — snapshot or delta — is encrypted envelope JSON; the DEK wrap rides in its
/// <c>source.snapshot_dek</c> column, never in storage.
///
/// Records upserted after the latest compact are not in it; they exist only in their own
/// object, until the next compact folds them into a new snapshot generation.
/// </summary>
public static class CloudObjectLayout
{
    public static string Snapshot(Guid authorId, Guid libraryId, Guid snapshotId) =>
        $"cloud/{authorId:D}/{libraryId:D}/snapshots/{snapshotId:D}.bin";

    public static string Record(Guid authorId, Guid libraryId, string recordKey) =>
        $"cloud/{authorId:D}/{libraryId:D}/records/{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(recordKey)))
            .ToLowerInvariant()}.bin";

    public static string Delta(Guid authorId, Guid libraryId, long cursor) =>
        $"cloud/{authorId:D}/{libraryId:D}/deltas/{cursor}.bin";

    /// <summary>
    /// Whether a key is laid out by this class — the test that makes cloud objects invisible to
    /// backup and un-restorable through the backup download route.
    /// </summary>
    public static bool IsCloudObject(string key) => TryParts(key, out _, out _, out _);

    /// <summary>Whether a cloud object key sits under this author's and library's prefixes.</summary>
    public static bool BelongsToLibrary(Guid authorId, Guid libraryId, string key) =>
        TryParts(key, out var author, out var library, out _) && author == authorId && library == libraryId;

    /// <summary>Whether a presigned result may use this device-supplied host for a device download grant.</summary>
    public static bool PresignedHostAllowed(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        if (!string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.IsNullOrEmpty(uri.UserInfo)) return false;
        var host = uri.IdnHost;
        // This project's public downloads host and apex domain are never a device R2 URL.
        if (host.Equals("downloads.belretor.com", StringComparison.OrdinalIgnoreCase)) return false;
        if (host.Equals("belretor.com", StringComparison.OrdinalIgnoreCase)) return false;
        const string suffix = ".r2.cloudflarestorage.com";
        return host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) && host.Length > suffix.Length;
    }

    /// <summary>
    /// Splits a cloud object key into authorId, libraryId and kind used by <see cref="IsCloudObject"/>.
    /// The four-part prefix is fixed first, so <c>backups/…</c> and nested prefixes under
    /// <c>cloud/</c> never parse.
    /// </summary>
    private static bool TryParts(string key, out Guid authorId, out Guid libraryId, out string kind)
    {
        authorId = default;
        libraryId = default;
        kind = "";
        if (string.IsNullOrEmpty(key) || !key.StartsWith("cloud/", StringComparison.Ordinal)) return false;
        var parts = key.Split('/');
        if (parts.Length != 5) return false;
        var k = parts[3];
        if (k is not ("snapshots" or "records" or "deltas")) return false;
        if (!Guid.TryParseExact(parts[1], "D", out authorId) ||
            !Guid.TryParseExact(parts[2], "D", out libraryId)) return false;
        if (!parts[4].EndsWith(".bin", StringComparison.Ordinal) || parts[4].Length <= 4) return false;
        kind = k;
        return true;
    }
}
