namespace Belretor.Domain;

/// <summary>
/// Optimistic concurrency for chapter autosave and publish.
///
/// The editor keeps a server version token (<see cref="System.Guid"/>). A PUT that carries
/// a different token than the row's current one is a stale client — typically an old tab or
/// device whose debounced save landed after another client already won. Without this gate,
/// last-write-wins silently discards the older client's words.
/// </summary>
public static class ChapterEtag
{
    public const string ConflictCode = "chapter_conflict";
    public const string ConflictMessage =
        "This chapter was saved while you were still typing. Your latest words are in Revisions — choose which version to keep.";
    public const string ConflictHint = "The editor still shows what you typed. Pick one version for the chapter — the other stays in Revisions.";

    /// <summary>
    /// True when the save may proceed: either no token was sent, or the sender's token matches
    /// the row's current version.
    /// </summary>
    public static bool Matches(Guid? expected, Guid server) =>
        expected is null || expected.Value == server;

    /// <summary>True when the client sent a token that no longer matches the row.</summary>
    public static bool IsStale(Guid? expected, Guid server) =>
        expected is not null && expected.Value != server;

    /// <summary>
    /// Same observable draft — used to replay a local snapshot one time before prompting.
    /// The local title is normalised before it is compared with the server's.
    /// </summary>
    public static bool SameDraft(
        string localTitle, string localBody, string localStatus,
        string serverTitle, string serverBody, string serverStatus) =>
        TitleRules.Normalise(localTitle) == serverTitle &&
        (localBody ?? "") == (serverBody ?? "") &&
        localStatus == serverStatus;

    /// <summary>Fresh opaque token for the next saved edit.</summary>
    public static Guid Next() => Guid.NewGuid();
}
