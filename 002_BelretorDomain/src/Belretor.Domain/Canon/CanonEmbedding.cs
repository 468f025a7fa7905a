namespace Belretor.Domain;

/// <summary>
/// One passage of the book waiting to be embedded. A scene chunk is identified by
/// its scene; a canon item has exactly one passage — its statement text — under the
/// same identity scheme.
/// </summary>
public sealed record CanonEmbedSource(
    Guid Id,
    string Kind,
    Guid? AssertionId,
    Guid? ChapterId,
    int? SceneIndex,
    string Text,
    string Hash);

/// <summary>An embedding source plus whether it still needs to be embedded.</summary>
public sealed record CanonEmbedWork(CanonEmbedSource Source, bool NeedsEmbed);
