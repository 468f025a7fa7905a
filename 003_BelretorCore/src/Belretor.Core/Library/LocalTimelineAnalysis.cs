/*
 * Defines the stored record for a resumable timeline extraction run, plus the checks every local
 * continuity record must pass before it is stored. LocalContinuityRules.Validate picks rules by
 * the record's runtime type: some kinds go to other rule classes, and the rest are checked inline
 * with small shared helpers. Every failure throws InvalidDataException. Proposal fingerprints and
 * portable hashes are lowercase SHA-256 hex strings built from JSON. Validate compares those
 * hashes with stored target snapshots, and the Hash helper accepts exactly that 64-character
 * format.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belretor.Core.Library;

/// <summary>Persistent, resumable whole-book timeline extraction for a series.</summary>
public sealed record LocalTimelineRun(
    Guid Id,
    Guid SeriesId,
    IReadOnlyList<Guid> BookIds,
    string State,
    IReadOnlyDictionary<Guid, string> SourceHashes,
    IReadOnlyList<string> CompletedChunks,
    string Error,
    DateTimeOffset CreatedAt,
    long Revision = 0)
{
    /// <summary>
    /// Left out of the JSON when null, so runs stored without preferences still read back with null
    /// here.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? WritingPreferences { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SeriesGuidance { get; init; }
    /// <summary>
    /// Holds the plan as stored. It is written under the JSON name "Plan" and left out when null,
    /// so an empty plan takes up no space in the stored run.
    /// </summary>
    [JsonPropertyName("Plan"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<Guid>? SourcePlan { get; init; }
    /// <summary>
    /// Callers use this non-null view rather than SourcePlan. Setting an empty list stores null,
    /// and a null SourcePlan reads as an empty list, so both Plan = [] and a missing "Plan" key
    /// give Plan.Count == 0.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<Guid> Plan { get => SourcePlan ?? []; init => SourcePlan = value.Count == 0 ? null : value; }
}

/// <summary>Strict invariants shared by Belretor's local continuity store.</summary>
public static class LocalContinuityRules
{
    /// <summary>
    /// The first rule a record breaks throws InvalidDataException, and a record that passes returns
    /// normally. Any type not matched here is rejected. For a timeline run, Plan, BookIds and
    /// CompletedChunks must be unique and non-empty. BookIds must hold at least one book, and each
    /// SourceHashes entry needs a non-empty id and a valid hash.
    /// </summary>
    public static void Validate(object record)
    {
        // For proposals, a chapter, a source hash and a non-empty quote must appear together. A
        // target id needs a target hash. An accepted proposal must name what it created: for a new
        // "lore" proposal that is its own Id, for a targeted one it is TargetId, and a
        // "reference-source" proposal always uses its own Id. Timeline-event and reference-source
        // bodies are deserialized and validated again, then must match the proposal's scope. A
        // non-empty TargetSnapshot must hash by PortableHash to TargetHash.
        if (record is LocalSeriesGuidance guidance) guidance.Validate();
        else if (record is LocalContinuitySourceChunk or LocalPulseDecision) LocalContinuityAnalysisRules.Validate(record);
        else if (record is LocalKnowledgeEntity or LocalKnowledgeClaim or LocalKnowledgeDecision) LocalKnowledgeRules.Validate(record);
        else if (record is LocalBookAnalysisRun or LocalBookAnalysisChunk or LocalReviewDecision) LocalBookAnalysisRules.Validate(record);
        else if (record is LocalAgentConversation conversation) conversation.Validate();
        else if (record is LocalReferenceSource source) { Identity(source.Id, source.SeriesId, source.Revision); Id(source.EntryId); Id(source.BookId); OptionalId(source.ChapterId); Text(source.Note, 32000); Text(source.Quote, 120_000); OptionalHash(source.SourceHash); if ((source.Quote.Length > 0 && (source.ChapterId is null || source.SourceHash is null)) || (source.SourceHash is not null && source.ChapterId is null)) Invalid("Quoted evidence needs its exact chapter fingerprint."); }
        else if (record is LocalTimelineEvent timelineEvent) { Identity(timelineEvent.Id, timelineEvent.SeriesId, timelineEvent.Revision); Title(timelineEvent.Title); Text(timelineEvent.When, 1000); Text(timelineEvent.Notes, 32_000); Scope(timelineEvent.BookId, timelineEvent.ChapterId); Ids(timelineEvent.CharacterIds); Ids(timelineEvent.LoreIds); if (timelineEvent.SortOrder < 0) Invalid("Timeline order cannot be negative."); }
        else if (record is LocalTimelineBookLink link) { Identity(link.Id, link.SeriesId, link.Revision); Id(link.TimelineEventId); Id(link.BookId); }
        else if (record is LocalContinuityProposal proposal) { if (proposal.SourceChunkId is {} sourceChunk) { Id(sourceChunk); if (proposal.SourceOffset is null) Invalid("A retained passage needs its exact source position."); } if (proposal.SourceOffset is < 0 || proposal.SourceOffset is not null && proposal.ChapterId is null) Invalid("Invalid proposal source position."); Text(proposal.TargetSnapshot, 180_000); Identity(proposal.Id, proposal.SeriesId, proposal.Revision); Scope(proposal.BookId, proposal.ChapterId); Title(proposal.Title); Text(proposal.Body, 180_000); Text(proposal.Aliases, 4000); Text(proposal.Quote, 120_000); Text(proposal.RequestId, 240); Text(proposal.RequestText, 8000); OptionalId(proposal.TargetId); OptionalId(proposal.AcceptedId); OptionalHash(proposal.SourceHash); OptionalHash(proposal.TargetHash); if (string.IsNullOrWhiteSpace(proposal.RequestId) || proposal.CreatedAt == default || proposal.Kind is not ("character" or "place" or "lore" or "timeline-event" or "reference-source") || proposal.State is not ("pending" or "accepted" or "dismissed") || (proposal.State == "accepted") != (proposal.AcceptedId is not null) || (proposal.State == "accepted" && proposal.AcceptedId != (proposal.Kind == "reference-source" ? proposal.Id : proposal.TargetId ?? proposal.Id)) || (proposal.TargetId is not null) != (proposal.TargetHash is not null) || (proposal.ChapterId is not null) != (proposal.SourceHash is not null) || (proposal.ChapterId is not null) != (proposal.Quote.Length > 0)) Invalid("The continuity proposal format or source is invalid."); if (proposal.Kind == "timeline-event") { var checkedEvent = Read<LocalTimelineEvent>(proposal.Body); Validate(checkedEvent); if (checkedEvent.SeriesId != proposal.SeriesId || (proposal.TargetId is {} targetEventId ? targetEventId != checkedEvent.Id : checkedEvent.BookId != proposal.BookId || checkedEvent.ChapterId != proposal.ChapterId)) Invalid("The proposed event has different source associations."); } if (proposal.Kind == "reference-source") { var checkedSource = Read<LocalReferenceSource>(proposal.Body); Validate(checkedSource); if (checkedSource.SeriesId != proposal.SeriesId || checkedSource.BookId != proposal.BookId || checkedSource.ChapterId != proposal.ChapterId || checkedSource.Quote != proposal.Quote || checkedSource.SourceHash != proposal.SourceHash || proposal.TargetId != checkedSource.EntryId) Invalid("The proposed source has different source associations."); } if (proposal.TargetSnapshot.Length > 0) { if (proposal.TargetId is null) Invalid("A new proposal cannot name an existing target snapshot."); if (proposal.Kind == "timeline-event") { var snapshot = Read<LocalTimelineEvent>(proposal.TargetSnapshot); Validate(snapshot); if (snapshot.Id != proposal.TargetId || snapshot.SeriesId != proposal.SeriesId || PortableHash(snapshot) != proposal.TargetHash) Invalid("The event snapshot does not match its target."); } else { var snapshot = Read<LocalBibleEntry>(proposal.TargetSnapshot); if (snapshot.Id != proposal.TargetId || snapshot.SeriesId != proposal.SeriesId || (proposal.Kind != "reference-source" && snapshot.EntryType != proposal.Kind) || PortableHash(snapshot) != proposal.TargetHash) Invalid("The reference snapshot does not match its target."); } } }
        else if (record is LocalPulseRun pulse) { if (pulse.WritingPreferences is not null) Text(pulse.WritingPreferences, 8000); if (pulse.SeriesGuidance is not null) LocalSeriesGuidance.ValidateText(pulse.SeriesGuidance); Identity(pulse.Id, pulse.SeriesId, pulse.Revision); Id(pulse.BookId); Text(pulse.Summary, 32000); Text(pulse.Error, 8000); if (pulse.CreatedAt == default || pulse.State is not ("running" or "complete" or "failed" or "cancelled" or "interrupted") || pulse.SourceHashes is null || pulse.SourceHashes.Count > 10000 || pulse.Points is null || pulse.Points.Count > 100000) Invalid("The Pulse run format is invalid."); foreach (var (id, hash) in pulse.SourceHashes) { Id(id); Hash(hash); } Ids(pulse.Plan); Chunks(pulse.CompletedChunks); Ids(pulse.CompletedChapters); if (pulse.CompletedChapters.Any(id => !pulse.SourceHashes.ContainsKey(id))) Invalid("Pulse coverage needs a source fingerprint."); var points = new HashSet<Guid>(); foreach (var point in pulse.Points) { if (point is null) Invalid("The Pulse point is missing."); Id(point.Id); Id(point.ChapterId); OptionalId(point.DecisionId); Text(point.Note, 8000); OptionalHash(point.SourceHash); if (!points.Add(point.Id) || !pulse.SourceHashes.ContainsKey(point.ChapterId) && point.Source != "author" || point.Track is not ("tension" or "momentum" or "excitement" or "dread") || point.Value is < 0 or > 10 || point.OffsetWords < 0 || point.Source is not ("agent" or "author")) Invalid("Pulse points need a valid source, track, score and offset."); } }
        else if (record is LocalTimelineRun run) { if (run.WritingPreferences is not null) Text(run.WritingPreferences, 8000); if (run.SeriesGuidance is not null) LocalSeriesGuidance.ValidateText(run.SeriesGuidance); Identity(run.Id, run.SeriesId, run.Revision); Ids(run.Plan); Ids(run.BookIds); Chunks(run.CompletedChunks); Text(run.Error, 8000); if (run.BookIds.Count == 0 || run.CreatedAt == default || run.State is not ("running" or "complete" or "failed" or "cancelled" or "interrupted") || run.SourceHashes is null || run.SourceHashes.Count > 10000) Invalid("The Timeline run format is invalid."); foreach (var (id, hash) in run.SourceHashes) { Id(id); Hash(hash); } }
        else Invalid("This continuity record kind is unsupported.");
    }

    /// <summary>Gives a queued acceptance one stable identity across duplicate request transactions.</summary>
    public static string ProposalFingerprint(LocalContinuityProposal proposal)
    {
        // A character, place or lore proposal quoting a fingerprinted passage counts as
        // source-grounded. Its body and aliases are then left out of the fingerprint, so requests
        // that differ only in that text share one identity.
        var sourceIntent = proposal.Kind is "character" or "place" or "lore" && proposal.SourceHash is not null && proposal.Quote.Length > 0;
        // Typed bodies are re-serialized with Id and Revision cleared, so two copies of the same
        // event that got different generated ids or revisions produce the same fingerprint. A
        // malformed body throws through Read.
        var concreteTarget = proposal.Kind == "timeline-event"
            ? JsonSerializer.Serialize(Read<LocalTimelineEvent>(proposal.Body) with { Id = Guid.Empty, Revision = 0 })
            : proposal.Kind == "reference-source"
                ? JsonSerializer.Serialize(Read<LocalReferenceSource>(proposal.Body) with { Id = Guid.Empty, Revision = 0 })
                : proposal.Body;
        var body = sourceIntent ? "source-grounded-reference" : concreteTarget;
        // Only authored content and source links are included. Id, State, RequestId, CreatedAt and
        // AcceptedId are left out, so duplicate requests for the same change collide.
        var authored = new
        {
            proposal.SeriesId, proposal.BookId, proposal.ChapterId, proposal.Kind,
            proposal.Title, Body = body, Aliases = sourceIntent ? "" : proposal.Aliases, proposal.Quote, proposal.SourceHash,
            proposal.TargetId, proposal.TargetHash
        };
        var value = JsonSerializer.Serialize(authored);
        return Fingerprint(value);
    }
    /// <summary>
    /// Revision is zeroed before hashing, so a plain revision bump does not change the hash that
    /// Validate compares against a proposal's TargetHash. Any other field change does.
    /// </summary>
    public static string PortableHash(LocalBibleEntry entry) => Fingerprint(JsonSerializer.Serialize(entry with { Revision = 0 }));
    public static string PortableHash(LocalTimelineEvent timelineEvent) => Fingerprint(JsonSerializer.Serialize(timelineEvent with { Revision = 0 }));

    /// <summary>
    /// SHA-256 over the UTF-8 bytes, written as 64 lowercase hex characters. This is the format
    /// that Hash accepts.
    /// </summary>
    private static string Fingerprint(string value) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    private static T Read<T>(string payload) where T : class
    {
        // A payload of JSON null becomes an exception here. Both that case and a parse error come
        // out as InvalidDataException, the same type Invalid throws.
        try { return JsonSerializer.Deserialize<T>(payload) ?? throw new JsonException(); }
        catch (JsonException exception) { throw new InvalidDataException("The proposal payload is not a valid typed continuity record.", exception); }
    }

    /// <summary>
    /// Both the record id and the series id must be non-empty, and a revision of zero is allowed.
    /// </summary>
    private static void Identity(Guid id, Guid series, long revision)
    { Id(id); Id(series); if (revision < 0) Invalid("Revision cannot be negative."); }
    private static void Id(Guid id) { if (id == Guid.Empty) Invalid("A continuity identity is missing."); }
    private static void OptionalId(Guid? id) { if (id is not null) Id(id.Value); }
    /// <summary>
    /// A book with no chapter is allowed, but a chapter with no book is rejected.
    /// </summary>
    private static void Scope(Guid? book, Guid? chapter) { OptionalId(book); OptionalId(chapter); if (chapter is not null && book is null) Invalid("A chapter association needs its book."); }

    /// <summary>
    /// Checked in order: presence and a limit of 10,000 entries, then a non-empty id for each
    /// entry, then uniqueness. For example, two copies of the same id fail only at the last check.
    /// </summary>
    private static void Ids(IReadOnlyList<Guid> ids)
    {
        if (ids is null || ids.Count > 10000) Invalid("The continuity links are invalid.");
        foreach (var id in ids) Id(id);
        if (ids.Distinct().Count() != ids.Count) Invalid("Continuity links must be unique.");
    }

    /// <summary>
    /// Chunk ids are compared as exact strings, so chunks that differ only in letter case both
    /// pass. Blank ids, ids over 240 characters and ids with control characters are rejected.
    /// </summary>
    private static void Chunks(IReadOnlyList<string> chunks)
    {
        if (chunks is null || chunks.Count > 100000) Invalid("The analysis coverage is invalid.");
        foreach (var chunk in chunks) if (string.IsNullOrWhiteSpace(chunk) || chunk.Length > 240 || chunk.Any(char.IsControl)) Invalid("An analysis chunk identity is invalid.");
        if (chunks.Distinct(StringComparer.Ordinal).Count() != chunks.Count) Invalid("Analysis chunk identities must be unique.");
    }

    /// <summary>
    /// Unlike plain text, a title must show at least one non-whitespace character.
    /// </summary>
    private static void Title(string value) { Text(value, 240); if (string.IsNullOrWhiteSpace(value) || value.Any(char.IsControl)) Invalid("Enter a visible continuity title."); }

    /// <summary>
    /// An empty string passes, so fields checked only here may be blank.
    /// </summary>
    private static void Text(string value, int max) { if (value is null || value.Length > max) Invalid("Continuity text is missing or too long."); }

    private static void OptionalHash(string? hash) { if (hash is not null) Hash(hash); }

    private static void Hash(string? hash)
    {
        // char.IsAsciiHexDigit also accepts A–F, so the IsUpper check is what forces lowercase. A
        // 64-character uppercase digest fails here.
        if (hash is null || hash.Length != 64 || hash.Any(c => char.IsUpper(c) || !char.IsAsciiHexDigit(c))) Invalid("The source fingerprint is invalid.");
    }

    /// <summary>
    /// Every rule reports through this method, so callers only need to catch InvalidDataException.
    /// </summary>
    private static void Invalid(string message) => throw new InvalidDataException(message);
}
