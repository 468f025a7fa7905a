using System;
using System.Collections.Generic;
using System.Text.Json;
using Belretor.AgentTools;
using Belretor.Contract;
using Belretor.Domain;
using Belretor.Persistence.Sqlite;

namespace Belretor.Desktop.Agents;

/// <summary>One evidence-backed value on a track, with its word offset and a supporting quote.</summary>
public sealed record ContinuityPulseEvidence(string Track, int Value, int OffsetWords, string? Note, string Quote);

/// <summary>A dated or sequenced event candidate discovered by analysis, with optional character and lore references.</summary>
public sealed record ContinuityEventEvidence(string Title, string? When, string? Notes, string Quote,
    IReadOnlyList<Guid>? CharacterIds = null, IReadOnlyList<Guid>? LoreIds = null);

/// <summary>Parsed continuity-analysis payload.</summary>
public sealed record ContinuityAnalysisResult(string Summary, IReadOnlyList<ContinuityPulseEvidence> Points,
    IReadOnlyList<ContinuityEventEvidence> Events);

/// <summary>A continuity passage of a chapter, identified by its run, source hash, offset and chunk key.</summary>
public sealed record ContinuityAnalysisPassage(string Kind, Guid RunId, Guid SeriesId, Guid BookId, Guid ChapterId,
    string ChapterTitle, string SourceHash, int Offset, int Length, string ChunkKey)
{
    [System.Text.Json.Serialization.JsonIgnore]
    public AgentGuidanceSnapshot Guidance { get; init; }
    public int FirstWord { get; init; }
    public int WordCount { get; init; }
}
