/*
 * Immutable value records for cloud snapshots, libraries, local apply conflicts, and a device
 * sign-in exchange of start, challenge, poll, token and approve messages.
 */
namespace Belretor.Core.Cloud;

public sealed record CloudSnapshotInfo(Guid Id, long Cursor, DateTimeOffset CreatedAt);

public sealed record CloudLibraryInfo(
    Guid Id, string Title, long Cursor, DateTimeOffset? BackedUpAt);

public sealed record CloudLocalApplyResult(IReadOnlyList<string> Conflicts);

public sealed record CloudDeviceStart(string DeviceName);

public sealed record CloudDeviceChallenge(
    string DeviceCode, string UserCode, DateTimeOffset ExpiresAt, int IntervalSeconds);

public sealed record CloudDevicePoll(string DeviceCode);

/// <summary>
/// Only Status is required; the access token and both ids default to null when omitted.
/// </summary>
public sealed record CloudDeviceToken(
    string Status, string? AccessToken = null, Guid? AuthorId = null, Guid? DeviceId = null);

public sealed record CloudDeviceApprove(string UserCode);
