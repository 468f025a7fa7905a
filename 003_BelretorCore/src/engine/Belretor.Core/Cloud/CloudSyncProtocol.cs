namespace Belretor.Core.Cloud;

using System;
using System.Security.Cryptography;

/// <summary>
/// A signed-in device, as listed in the account area. Never carries <c>tokenHash</c> or
/// <c>deviceId</c> — those stay server-side.
/// </summary>
public sealed record CloudDeviceInfo
{
    public CloudDeviceInfo(Guid Id, string Name, DateTimeOffset CreatedAt, DateTimeOffset? LastSeenAt, bool Revoked)
    {
        this.Id = Id;
        this.Name = Name;
        this.CreatedAt = CreatedAt;
        this.LastSeenAt = LastSeenAt;
        this.Revoked = Revoked;
    }

    /// <summary>Row id — the handle for device revocation.</summary>
    public Guid Id { get; init; }

    public string Name { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>Null until the device's first authenticated request.</summary>
    public DateTimeOffset? LastSeenAt { get; init; }

    public bool Revoked { get; init; }
}

/// <summary>
/// The account's cloud standing.
/// </summary>
public sealed record CloudAccountStatus
{
    public CloudAccountStatus(bool Entitled, string Status, bool CancelAtPeriodEnd, DateTimeOffset? PeriodEnd)
    {
        this.Entitled = Entitled;
        this.Status = Status;
        this.CancelAtPeriodEnd = CancelAtPeriodEnd;
        this.PeriodEnd = PeriodEnd;
    }

    /// <summary>Whether cloud writes are accepted — <c>active</c>, or <c>past_due</c> within grace.</summary>
    public bool Entitled { get; init; }

    /// <summary>Raw Stripe subscription status (<c>"active"</c>, <c>"past_due"</c>, …); empty when never subscribed.</summary>
    public string Status { get; init; }

    public bool CancelAtPeriodEnd { get; init; }

    /// <summary>End of the current paid period (UTC); null when there is no subscription.</summary>
    public DateTimeOffset? PeriodEnd { get; init; }
}

// ── Wire shapes ──────────────────────────────────────────────────────────────

/// <summary>
/// What an account holds in cloud storage, against its limit. Read-only context for the app —
/// the limit is whatever entitlement the account has right now.
/// </summary>
public sealed record CloudStorageUsage
{
    public CloudStorageUsage(long UsedBytes, long LimitBytes, int RetainedSnapshots, int SnapshotCount)
    {
        this.UsedBytes = UsedBytes;
        this.LimitBytes = LimitBytes;
        this.RetainedSnapshots = RetainedSnapshots;
        this.SnapshotCount = SnapshotCount;
    }

    /// <summary>Bytes held for this account across snapshots, deltas and records.</summary>
    public long UsedBytes { get; init; }

    /// <summary>The account's storage limit, in bytes, under its current entitlement.</summary>
    public long LimitBytes { get; init; }

    /// <summary>How many snapshots this account retains.</summary>
    public int RetainedSnapshots { get; init; }

    /// <summary>Snapshots currently held.</summary>
    public int SnapshotCount { get; init; }
}

/// <summary>
/// The "library is current" answer for a device. Either unchanged (nothing to download) or a
/// one-shot download grant, never both. Device-scoped via <c>If-None-Match</c>, so the
/// response may carry <c>Cache-Control: private, no-store</c>.
/// </summary>
public sealed record CloudLibraryPointer
{
    public const string UnchangedDelivery = "unchanged";

    /// <summary>Snapshot-only result: the library rebuilds on the device.</summary>
    public const string JsonDelivery = "json";

    /// <summary>Snapshot-only result served beyond the inline ceiling.</summary>
    public const string PresignedDelivery = "presigned";

    /// <summary>A retained delta chain result, carried in <see cref="Changes"/>.</summary>
    public const string DeltaDelivery = "delta";

    public CloudLibraryPointer(
        bool Unchanged,
        long Cursor,
        string ETag,
        string Delivery,
        Guid? SnapshotId = null,
        string ObjectHash = null,
        long? ByteCount = null,
        DateTimeOffset? ExpiresAt = null,
        string Url = null,
        string Dek = null)
    {
        this.Unchanged = Unchanged;
        this.Cursor = Cursor;
        this.ETag = ETag;
        this.Delivery = Delivery;
        this.SnapshotId = SnapshotId;
        this.ObjectHash = ObjectHash;
        this.ByteCount = ByteCount;
        this.ExpiresAt = ExpiresAt;
        this.Url = Url;
        this.Dek = Dek;
    }

    public bool Unchanged { get; init; }

    public long Cursor { get; init; }

    public string ETag { get; init; }

    public string Delivery { get; init; }

    /// <summary>Immutable id of the cached snapshot the client should use directly when unchanged.</summary>
    public Guid? SnapshotId { get; init; }

    /// <summary>The downloaded object only (snapshot or delta) — not the DEK.</summary>
    public string ObjectHash { get; init; }

    public long? ByteCount { get; init; }

    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>Device-specific R2 download grant.</summary>
    public string Url { get; init; }

    /// <summary>Device-specific DEK wrap.</summary>
    public string Dek { get; init; }

    /// <summary>
    /// The requested retained delta chain for a delta result; null otherwise.
    /// </summary>
    public string Changes { get; init; }

    /// <summary>The cursor those <see cref="Changes"/> continue from.</summary>
    public long? Since { get; init; }

    /// <summary>
    /// A library's current cursor as an opaque ETag — the token a device presents back as
    /// <c>If-None-Match</c>. Embeds the snapshot id, so a record push (new snapshot id)
    /// invalidates it exactly as a snapshot compact does.
    /// </summary>
    public static string FormatETag(Guid snapshotId, long cursor) => $"\"{snapshotId:N}.{cursor}\"";
}
