/*
 * Defines durable book-analysis records and the static rules that hash text, derive repeatable
 * GUIDs and check stored records. Validate picks checks by record type (run, chunk or review
 * decision) and sends every condition through Require, which throws InvalidDataException at the
 * first false one. Plan chunks and evidence lists have their own Require overloads, which Validate
 * calls for nested data. Hash64 accepts only the lowercase hex that Hash produces, so stored
 * hashes must come from Hash or match its form.
 */
using System.Text.Json.Serialization;

namespace Belretor.Core.Library;

public sealed record LocalBookAnalysisPlan(Guid Id,Guid BookId,string Status,string Prompt,string Features,int EstimatedChunks,DateTimeOffset CreatedAt,IReadOnlyList<LocalBookAnalysisPlanChunk>Chunks);
public sealed record LocalBookAnalysisUsage(Guid Id,Guid RunId,string StageId,int InputTokens,int OutputTokens,int AttemptCount,DateTimeOffset ReportedAt);
public sealed record LocalBookAnalysisStageEvent(DateTimeOffset Time,string Level,string Code,string Title,string Detail,Guid? ChapterId,bool AllowsPartial);
public interface ILocalBookAnalysisStageReporter{void Report(LocalBookAnalysisStageEvent stageEvent);}
public sealed record LocalBookAnalysisResult(Guid Id,Guid BookId,string BookHash,int DurableSchemaVersion,int PromptsSchemaVersion,int ToolSchemaVersion,string Status,DateTimeOffset CreatedAt,DateTimeOffset UpdatedAt,string? Summary,string? Error,string? ProviderSnapshotHash,string? ProviderSnapshotJson,string? ContinuationEndpoint,DateTimeOffset? ProviderSnapshotCapturedAt,IReadOnlyList<LocalBookAnalysisStageEvent>StageEvents,IReadOnlyList<LocalReviewNote>ReviewNotes,IReadOnlyList<LocalEntityMention>EntityMentions,IReadOnlyList<LocalReviewTodo>ReviewTodos,IReadOnlyList<LocalConsistencyFinding>Consistency,IReadOnlyList<LocalReviewFinding>ReviewFindings,IReadOnlyList<LocalBookAnalysisPlanChunk>PlanChunks,IReadOnlyList<LocalExtractedEvidence>Evidence,IReadOnlyList<LocalBookAnalysisUsage>Usage);
public sealed record LocalReviewNote(Guid Id,string Scope,string Category,string Note,string Quote,Guid? ChapterId,Guid? SceneId);
public sealed record LocalEntityMention(Guid Id,Guid SceneId,Guid EntityId,string EntityName,string Quote,int Ordinal);
public sealed record LocalReviewTodo(Guid Id,Guid ChapterId,string Category,string Text);
public sealed record LocalConsistencyFinding(Guid Id,Guid BookId,string Category,string Title,string Explanation,IReadOnlyList<LocalAnalysisEvidence>Evidence,string Status);
public sealed record LocalReviewFindingWriting(string StageId,IReadOnlyList<string>Changes,string BestEvidence,string CounterEvidence);
public static class LocalBookAnalysisRules
{
    /// <summary>
    /// Caps both a source plan chunk's Length and the length of a stored chunk's Text.
    /// </summary>
    public const int ChunkCharacters=12000;
    public static string Hash(string value)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    /// <summary>
    /// The first 16 bytes of the SHA-256 of the UTF-8 text become the Guid bytes, so the same
    /// string always yields the same Id.
    /// </summary>
    public static Guid StableId(string value)=>new(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)).AsSpan(0,16));
    /// <summary>
    /// Entity ids are sorted, so their order does not change the hash, but evidence order is kept.
    /// Only the chapter and quote of each evidence item are hashed, so the same quote at another
    /// offset gives the same fingerprint.
    /// </summary>
    public static string FindingFingerprint(Guid bookId,LocalReviewFinding finding)=>Hash(System.Text.Json.JsonSerializer.Serialize(new{BookId=bookId,finding.Category,finding.Title,finding.Explanation,EntityIds=finding.EntityIds.Order(),Evidence=finding.Evidence.Select(e=>new{e.ChapterId,e.Quote})}));
    /// <summary>
    /// The bounds test comes before slicing so AsSpan cannot throw. For example, with a body of 10
    /// characters and a quote of 4, the largest allowed Offset is 6. The comparison is ordinal,
    /// character by character.
    /// </summary>
    public static bool Exact(string body,LocalAnalysisEvidence evidence)=>evidence.Offset>=0 && evidence.Offset<=body.Length-evidence.Quote.Length && body.AsSpan(evidence.Offset,evidence.Quote.Length).SequenceEqual(evidence.Quote);
    /// <summary>
    /// DoesNotReturnIf(false) tells nullable analysis that the condition holds after the call
    /// returns.
    /// </summary>
    internal static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)]bool valid){if(!valid)throw new InvalidDataException("Invalid durable book analysis data.");}
    internal static bool Id(Guid id)=>id!=Guid.Empty;
    /// <summary>
    /// Requires exactly 64 hex digits with no uppercase letters.
    /// </summary>
    internal static bool Hash64(string hash)=>hash is{Length:64} && hash.All(c=>char.IsAsciiHexDigit(c)&&!char.IsUpper(c));
    /// <summary>
    /// Null fails and an empty string passes.
    /// </summary>
    internal static bool Text(string text,int maximum)=>text is not null && text.Length<=maximum;
    /// <summary>
    /// Inputs may name at most 8 chunks, with no repeats.
    /// </summary>
    internal static void Require(LocalBookAnalysisPlanChunk p){Require(p is not null&&Id(p.Id)&&p.Phase is "source" or "synthesis"&&Text(p.ChapterTitle,240)
        &&Hash64(p.TextHash)&&p.Inputs is not null&&p.Inputs.Count<=8&&p.Inputs.Distinct().Count()==p.Inputs.Count);
        // A source chunk needs a chapter, a source hash, a non-negative offset, a length of 1 to
        // 12000 and no inputs. A synthesis chunk needs no chapter or source hash, zero offset and
        // length, and at least one input.
        Require(p.Phase=="source"
        ?p.ChapterId is{} c&&Id(c)&&Hash64(p.SourceHash!)&&p.Offset>=0&&p.Length is > 0 and <=ChunkCharacters&&p.Inputs.Count==0
        :p.ChapterId is null&&p.SourceHash is null&&p.Offset==0&&p.Length==0&&p.Inputs.Count>0);}
    /// <summary>Checks the identity, bounded text and exact evidence shape of a durable analysis record.</summary>
    public static void Validate(object value)
    {
        switch (value)
        {
            case LocalBookAnalysisRun r:
                // Plan ids must be distinct. A null plan entry counts as a null id and is then
                // rejected by Require(p) below.
                Require(r is not null && Id(r.Id) && Id(r.SeriesId) && Id(r.BookId) && Text(r.Kind, 64) && Text(r.State, 32)
                    && r.Plan is not null && r.Plan.Select(p => p?.Id).Distinct().Count() == r.Plan.Count && Text(r.AuthorRequest, 8000)
                    && Text(r.Model, 240) && Text(r.WritingPreferences, 8000) && Text(r.Error, 8000) && r.CreatedAt != default
                    && r.Revision >= 0 && r.OriginTurnId != Guid.Empty);
                foreach (var p in r.Plan) Require(p);
                if (r.SeriesGuidance is not null) LocalSeriesGuidance.ValidateText(r.SeriesGuidance);
                break;
            case LocalBookAnalysisChunk c:
                // The chunk must carry its own plan entry, matched by Id.
                Require(c is not null && Id(c.Id) && Id(c.RunId) && Id(c.SeriesId) && Id(c.BookId) && c.Plan?.Id == c.Id
                    && Text(c.Text, ChunkCharacters) && Text(c.State, 32) && c.Summary is not null && Text(c.Error, 8000)
                    && c.SupportingContextJson is not null && c.Findings is not null && c.Extracted is not null && c.Revision >= 0);
                Require(c.Plan);
                foreach (var f in c.Findings)
                {
                    // Explanation must be non-null but has no length limit.
                    Require(f is not null && Id(f.Id) && Text(f.Category, 240) && Text(f.Title, 240) && f.Explanation is not null && f.EntityIds is not null);
                    // Each finding needs 1 to 8 evidence items.
                    Require(f.Evidence);
                }
                foreach (var e in c.Extracted)
                {
                    Require(e is not null && Id(e.Id) && Text(e.Kind, 64) && Text(e.Name, 240) && Text(e.Aliases, 4000) && Text(e.Claim, 2000) && Text(e.EpistemicStatus, 64));
                    Require(e.Evidence);
                }
                break;
            case LocalReviewDecision d:
                // The fingerprint must have the same form that FindingFingerprint produces.
                Require(d is not null && Id(d.Id) && Id(d.SeriesId) && Id(d.BookId) && Id(d.RunId) && Id(d.FindingId) && Hash64(d.Fingerprint)
                    && Text(d.Decision, 32) && Text(d.Note, 4000) && d.DecidedAt != default && d.Revision >= 0);
                break;
            // A null value matches no type pattern, so it also lands here.
            default:
                throw new InvalidDataException("Unsupported book analysis record.");
        }
    }
    /// <summary>
    /// Checks the shape of each evidence item only. Exact compares a quote against the chapter
    /// text.
    /// </summary>
    internal static void Require(IReadOnlyList<LocalAnalysisEvidence> list){Require(list is{Count:>0 and <=8});foreach(var e in list)Require(e is not null&&Id(e.ChunkId)&&Id(e.ChapterId)&&Hash64(e.SourceHash)&&e.Offset>=0&&Text(e.Quote,2000)&&e.Quote.Length>0);}
}
