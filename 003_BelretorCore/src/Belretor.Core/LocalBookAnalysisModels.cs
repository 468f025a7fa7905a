using System.Text.Json.Serialization;

namespace Belretor.Core.Library;

public sealed record LocalBookAnalysisPlan(Guid Id,Guid BookId,string Status,string Prompt,string Features,int EstimatedChunks,DateTimeOffset CreatedAt,IReadOnlyList<LocalBookAnalysisPlanChunk>Chunks);
public sealed record LocalBookAnalysisPlanChunk(Guid Id,int Ordinal,string Phase,Guid?ChapterId,string ChapterTitle,string? SourceHash,int Offset,int Length,string TextHash,IReadOnlyList<Guid>Inputs);
public sealed record LocalBookAnalysisRun(Guid Id,Guid BookId,string BookHash,string Provider,string Model,int DurableSchemaVersion,int PromptsSchemaVersion,int ToolSchemaVersion,string Status,DateTimeOffset CreatedAt,DateTimeOffset UpdatedAt,string? Error,string? ContinuationEndpoint,int EstimatedChunks,IReadOnlyList<Guid>PlanChunkIds,int PlanItemCount);
public sealed record LocalBookAnalysisUsage(Guid Id,Guid RunId,string StageId,int InputTokens,int OutputTokens,int AttemptCount,DateTimeOffset ReportedAt);
public sealed record LocalExtractedEvidence(Guid Id,Guid RunId,string Kind,string DisplayText,string? Value,string? Unit,string? RelatedName,Guid ChapterId,Guid ChunkId,string SourceHash,int Offset,string Quote,string? Context);
public sealed record LocalBookAnalysisStageEvent(DateTimeOffset Time,string Level,string Code,string Title,string Detail,Guid? ChapterId,bool AllowsPartial);
public interface ILocalBookAnalysisStageReporter{void Report(LocalBookAnalysisStageEvent stageEvent);}
public sealed record LocalBookAnalysisResult(Guid Id,Guid BookId,string BookHash,int DurableSchemaVersion,int PromptsSchemaVersion,int ToolSchemaVersion,string Status,DateTimeOffset CreatedAt,DateTimeOffset UpdatedAt,string? Summary,string? Error,string? ProviderSnapshotHash,string? ProviderSnapshotJson,string? ContinuationEndpoint,DateTimeOffset? ProviderSnapshotCapturedAt,IReadOnlyList<LocalBookAnalysisStageEvent>StageEvents,IReadOnlyList<LocalReviewNote>ReviewNotes,IReadOnlyList<LocalEntityMention>EntityMentions,IReadOnlyList<LocalReviewTodo>ReviewTodos,IReadOnlyList<LocalConsistencyFinding>Consistency,IReadOnlyList<LocalReviewFinding>ReviewFindings,IReadOnlyList<LocalBookAnalysisPlanChunk>PlanChunks,IReadOnlyList<LocalExtractedEvidence>Evidence,IReadOnlyList<LocalBookAnalysisUsage>Usage);
public sealed record LocalAnalysisEvidence(Guid ChunkId,Guid ChapterId,string SourceHash,int Offset,string Quote);
public sealed record LocalReviewNote(Guid Id,string Scope,string Category,string Note,string Quote,Guid? ChapterId,Guid? SceneId);
public sealed record LocalEntityMention(Guid Id,Guid SceneId,Guid EntityId,string EntityName,string Quote,int Ordinal);
public sealed record LocalReviewTodo(Guid Id,Guid ChapterId,string Category,string Text);
public sealed record LocalConsistencyFinding(Guid Id,Guid BookId,string Category,string Title,string Explanation,IReadOnlyList<LocalAnalysisEvidence>Evidence,string Status);
public sealed record LocalReviewFinding(Guid Id,Guid BookId,string Category,string Title,string Explanation,IReadOnlyList<LocalAnalysisEvidence>Evidence,double ConfidenceScore,string ConfidenceBand,string Severity,string ReviewStatus,string ReviewSource,LocalReviewFindingWriting Writing,IReadOnlyList<Guid>EntityIds,IReadOnlyList<string>AffectedChapterTitles,string Recommendation,string Fingerprint,bool TextChangedSinceEvidence,DateTimeOffset UpdatedAt,string Guidance);
public sealed record LocalReviewFindingWriting(string StageId,IReadOnlyList<string>Changes,string BestEvidence,string CounterEvidence);
public static class LocalBookAnalysisRules
{
    public const int ChunkCharacters=12000;
    public static string Hash(string value)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    public static Guid StableId(string value)=>new(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)).AsSpan(0,16));
    public static string FindingFingerprint(Guid bookId,LocalReviewFinding finding)=>Hash(System.Text.Json.JsonSerializer.Serialize(new{BookId=bookId,finding.Category,finding.Title,finding.Explanation,EntityIds=finding.EntityIds.Order(),Evidence=finding.Evidence.Select(e=>new{e.ChapterId,e.Quote})}));
    public static bool Exact(string body,LocalAnalysisEvidence evidence)=>evidence.Offset>=0 && evidence.Offset<=body.Length-evidence.Quote.Length && body.AsSpan(evidence.Offset,evidence.Quote.Length).SequenceEqual(evidence.Quote);
    internal static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)]bool valid){if(!valid)throw new InvalidDataException("Invalid durable book analysis data.");}
    internal static bool Id(Guid id)=>id!=Guid.Empty;
    internal static bool Hash64(string hash)=>hash is{Length:64} && hash.All(c=>char.IsAsciiHexDigit(c)&&!char.IsUpper(c));
    internal static bool Text(string text,int maximum)=>text is not null && text.Length<=maximum;
    internal static void Require(LocalBookAnalysisPlanChunk p){Require(p is not null&&Id(p.Id)&&p.Phase is "source" or "synthesis"&&Text(p.ChapterTitle,240)
        &&Hash64(p.TextHash)&&p.Inputs is not null&&p.Inputs.Count<=8&&p.Inputs.Distinct().Count()==p.Inputs.Count);
        Require(p.Phase=="source"
        ?p.ChapterId is{} c&&Id(c)&&Hash64(p.SourceHash!)&&p.Offset>=0&&p.Length is > 0 and <=ChunkCharacters&&p.Inputs.Count==0
        :p.ChapterId is null&&p.SourceHash is null&&p.Offset==0&&p.Length==0&&p.Inputs.Count>0);}
    internal static void Require(IReadOnlyList<LocalAnalysisEvidence> list){Require(list is{Count:>0 and <=8});foreach(var e in list)Require(e is not null&&Id(e.ChunkId)&&Id(e.ChapterId)&&Hash64(e.SourceHash)&&e.Offset>=0&&Text(e.Quote,2000)&&e.Quote.Length>0);}
}
