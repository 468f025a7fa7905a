/*
 * Defines the limits of one continuity request: series, books, chapters, tools and optional
 * passage ranges, plus a session handle holding a pipe name and a capability string. The session
 * exposes those two values as environment variable entries, and disposing it runs the revoke
 * action given when it was created.
 */
namespace Belretor.Desktop.Agents;

public sealed record ContinuityRequestScope(
    Guid SeriesId,
    IReadOnlyList<Guid> BookIds,
    IReadOnlyList<Guid> ChapterIds,
    IReadOnlyList<string> Tools,
    string RequestId,
    string AuthorRequest,
    Guid? PulseRunId = null,
    TimeSpan? Lifetime = null)
{
    public Core.Library.ContinuitySearchScope ContextScope { get; init; }
    public bool ExplicitDraftInput { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate it without checking.
    /// </summary>
    public IReadOnlyList<ContinuityPassageRange> PassageRanges { get; init; } = [];
    public bool RequireManuscriptEvidence { get; init; }
    public string? PulseChunkKey { get; init; }
    public Guid? SourceRunId { get; init; }
    public Guid? SourceChunkId { get; init; }
    public Guid? AnalysisRunId { get; init; }
    public Guid? AnalysisChunkId { get; init; }
    public IReadOnlyDictionary<Guid, string> ExpectedSourceHashes { get; init; }
}

public sealed record ContinuityPassageRange(
    Guid ChapterId,
    int Offset,
    int Length);

public sealed class ContinuityToolSession : IDisposable
{
    private readonly Action _revoke;

    /// <summary>
    /// Internal, so sessions can only be created within this assembly, which supplies the revoke
    /// callback.
    /// </summary>
    internal ContinuityToolSession(string pipeName, string capability, Action revoke)
    {
        PipeName = pipeName;
        Capability = capability;
        _revoke = revoke;
    }

    public string PipeName { get; }
    public string Capability { get; }
    /// <summary>
    /// A new dictionary is built on each read, so changes to one returned copy never reach the
    /// session.
    /// </summary>
    public IReadOnlyDictionary<string, string> Environment => new Dictionary<string, string>
    {
        ["BELRETOR_CONTINUITY_PIPE"] = PipeName,
        ["BELRETOR_CONTINUITY_CAPABILITY"] = Capability,
    };

    /// <summary>
    /// Disposing runs the revoke callback passed to the constructor.
    /// </summary>
    public void Dispose() => _revoke();
}
