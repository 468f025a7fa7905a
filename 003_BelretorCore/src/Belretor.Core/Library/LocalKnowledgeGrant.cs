/*
 * Builds an immutable grant that binds a library, series, lens and source list. Generation is a
 * hash of their JSON, so a change to any of those inputs changes it.
 */
using System.Text.Json;

namespace Belretor.Core.Library;

public sealed class LocalKnowledgeGrant
{
    public Guid LibraryId { get; }
    public Guid SeriesId { get; }
    public LocalKnowledgeLens Lens { get; }
    public IReadOnlyList<LocalKnowledgeSource> Sources { get; }
    public IReadOnlyList<Guid> PovEntityIds { get; }
    public string ContextFingerprint { get; }
    public string Generation { get; }

    public LocalKnowledgeGrant(Guid libraryId, Guid seriesId, LocalKnowledgeLens lens, IEnumerable<LocalKnowledgeSource> sources, string contextFingerprint, IEnumerable<Guid>? povEntityIds = null)
    {
        LibraryId = libraryId;
        SeriesId = seriesId;
        Lens = lens;
        ContextFingerprint = contextFingerprint;
        // POV ids come from the explicit list, or else the lens's PovEntityId, or else none, and
        // are then deduplicated and sorted, so [b, a, a] becomes [a, b] and Generation ignores
        // order and repeats.
        PovEntityIds = Array.AsReadOnly((povEntityIds ?? (lens.PovEntityId is { } povId ? [povId] : Array.Empty<Guid>()))
            .Distinct()
            .Order()
            .ToArray());
        // A lens with only PovReferenceId set and no ids fails here.
        if (lens.HasPov && PovEntityIds.Count == 0)
            throw new InvalidDataException("Link this saved character to at least one provisional identity before choosing its point of view.");
        // Sources keep the caller's order, so reordering them changes Generation.
        Sources = Array.AsReadOnly(sources.ToArray());
        Generation = LocalBookAnalysisRules.Hash(JsonSerializer.Serialize(new { LibraryId, SeriesId, Lens, PovEntityIds, Sources, ContextFingerprint }));
    }
}
