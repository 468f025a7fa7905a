/*
 * Two immutable records describe a local pulse analysis run and the scored points it holds, shaped
 * for System.Text.Json. Optional members are left out of the JSON when null, and the run's plan is
 * written under the name "Plan" only when it has entries.
 */
namespace Belretor.Core.Library;

using System.Text.Json.Serialization;

public sealed record LocalPulseRun(
    Guid Id, Guid SeriesId, Guid BookId, string State, string Summary,
    IReadOnlyDictionary<Guid, string> SourceHashes,
    IReadOnlyList<Guid> CompletedChapters,
    IReadOnlyList<LocalPulsePoint> Points,
    string Error, DateTimeOffset CreatedAt, long Revision = 0)
{
    public IReadOnlyList<string> CompletedChunks { get; init; } = [];
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? WritingPreferences { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SeriesGuidance { get; init; }
    [JsonPropertyName("Plan")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<Guid>? SourcePlan { get; init; }
    [JsonIgnore]
    public IReadOnlyList<Guid> Plan
    {
        get => SourcePlan ?? [];
        // Storing null for an empty list keeps an empty plan out of the JSON, while the getter
        // still returns an empty list. For example, Plan = [] leaves SourcePlan null and Plan
        // reads as [].
        init => SourcePlan = value.Count == 0 ? null : value;
    }
}

public sealed record LocalPulsePoint(
    Guid Id, Guid ChapterId, string Track, int Value,
    int OffsetWords, string Note, string Source = "agent")
{
    public string? SourceHash { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? DecisionId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LocalAnalysisEvidence? Evidence { get; init; }
}
