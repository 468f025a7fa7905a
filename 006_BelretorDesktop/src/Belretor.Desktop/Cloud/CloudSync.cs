/*
 * Carries one sync result: optional backup time, conflicts, and a deferral flag.
 */
namespace Belretor.Desktop.Cloud;

/// <summary>
/// Deferred defaults to false, so callers may omit it.
/// </summary>
public sealed record CloudSyncOutcome(DateTimeOffset? BackedUpAt, IReadOnlyList<CloudConflict> Conflicts, bool Deferred = false);
