/*
 * Derives deterministic fingerprints and Guid identifiers for extracted knowledge evidence, and
 * checks knowledge entities, claims and decisions against field-level limits. The identifiers
 * chain together: Validate recomputes a claim's Id from its fingerprint and evidence, and a
 * decision's Id from its fingerprint, so a stored record whose inputs were edited without a new Id
 * is rejected. ValidateProof ties a claim back to the extraction it came from inside a run's
 * chunks, then checks the run's wider graph. Every failure surfaces as InvalidDataException.
 */
using System.Text.Json;
using Belretor.Core.Cloud;
namespace Belretor.Core.Library;
public sealed record LocalKnowledgeProjection(string Text, string Truth, IReadOnlyList<LocalAnalysisEvidence> Evidence, IReadOnlyList<Guid> ClaimIds, bool AuthorCorrected)
{
    /// <summary>
    /// Defaults to "unconfirmed" unless set in an initializer.
    /// </summary>
    public string AuthorDecision { get => field; init => field = value; } = "unconfirmed";
}
public sealed record LocalKnowledgeBatch(IReadOnlyDictionary<Guid, LocalKnowledgeProjection> Claims, IReadOnlyList<LocalKnowledgeProjection> Candidates);

/// <summary>Deterministic source facts and uncertainty-preserving authorial records.</summary>
public static class LocalKnowledgeRules
{
    /// <summary>
    /// Only distinct, sorted chapter ids enter the hash, not offsets or quotes. Two extractions of
    /// the same claim quoted at different offsets in the same chapters therefore share one
    /// fingerprint.
    /// </summary>
    public static string Fingerprint(Guid bookId, LocalExtractedEvidence e) => LocalBookAnalysisRules.Hash(JsonSerializer.Serialize(new
    {
        bookId,
        e.Kind,
        e.Name,
        e.Claim,
        e.EpistemicStatus,
        chapters = e.Evidence.Select(x => x.ChapterId).Distinct().Order()
    }));

    /// <summary>
    /// Unlike Fingerprint, this keeps every evidence item's offset and quote in listed order and
    /// leaves out the epistemic status. Reordering the evidence yields a different entity id.
    /// </summary>
    public static Guid EntityId(Guid bookId, LocalExtractedEvidence e) => LocalBookAnalysisRules.StableId("knowledge-entity:" + JsonSerializer.Serialize(new
    {
        bookId,
        e.Kind,
        e.Name,
        e.Claim,
        evidence = e.Evidence.Select(x => new { x.ChapterId, x.Offset, x.Quote })
    }));

    /// <summary>
    /// Adding each item's source hash means a claim whose source text changed gets a new id, even
    /// when its fingerprint is the same.
    /// </summary>
    public static Guid ClaimId(string fingerprint, IReadOnlyList<LocalAnalysisEvidence> evidence) =>
        LocalBookAnalysisRules.StableId("knowledge-claim:" + fingerprint + ":" + JsonSerializer.Serialize(
            evidence.Select(e => new { e.ChapterId, e.SourceHash, e.Offset, e.Quote })));

    public static Guid DecisionId(string fingerprint) => LocalBookAnalysisRules.StableId("knowledge-decision:" + fingerprint);

    /// <summary>
    /// Any status other than "belief" or "inference" becomes "unknown". An extracted "world" or
    /// "reveal" is therefore not carried over, and the other assertion fields start empty or null.
    /// </summary>
    public static LocalKnowledgeAssertion Assertion(LocalExtractedEvidence e) => new(
        e.EpistemicStatus is "belief" or "inference" ? e.EpistemicStatus : "unknown",
        e.Claim, null, [], null, "", null);

    /// <summary>
    /// Yields knower ids, then the believer and the object when present. An id appearing in more
    /// than one role is yielded more than once.
    /// </summary>
    public static IEnumerable<Guid> Entities(LocalKnowledgeAssertion a) =>
        a.KnowerIds.Concat<Guid>(a.BelieverId is { } b ? [b] : []).Concat<Guid>(a.ObjectId is { } o ? [o] : []);

    public static void Validate(object value)
    {
        static bool Id(Guid g) => g != Guid.Empty;
        void AssertionValue(LocalKnowledgeAssertion a)
        {
            // A nullable Guid compared with Guid.Empty is unequal when null, so believer, object
            // and superseded claim may be absent but never empty. A believer is allowed only for
            // "belief", and a superseded claim only for "reveal".
            if (a is not null && a.Truth is "unknown" or "world" or "belief" or "inference" or "reveal"
                && Text(a.Text, 2000, true) && a.KnowerIds is { Count: <= 64 } && a.KnowerIds.All(Id)
                && a.KnowerIds.Distinct().Count() == a.KnowerIds.Count && a.BelieverId != Guid.Empty
                && a.ObjectId != Guid.Empty && a.SupersedesClaimId != Guid.Empty && Text(a.Relation, 240)
                && (a.StoryWhen is null || Text(a.StoryWhen, 1000))
                && (a.Truth == "belief" || a.BelieverId is null) && (a.SupersedesClaimId is null || a.Truth == "reveal")) return;
            throw new InvalidDataException("Invalid continuity knowledge data.");
        }
        switch (value)
        {
            case LocalKnowledgeEntity c:
                // As with the assertion fields, ReferenceId may be null but not empty. Aliases
                // must be unique ignoring case, so "Ana" and "ana" together fail.
                Check(Id(c.Id) && Id(c.SeriesId) && c.Revision >= 0 && c.ReferenceId != Guid.Empty
                    && c.Kind is "character" or "place" or "lore" or "event" && Text(c.Name, 240, true)
                    && c.Aliases is { Count: <= 64 } && c.Aliases.All(a => Text(a, 240, true))
                    && c.Aliases.Distinct(StringComparer.OrdinalIgnoreCase).Count() == c.Aliases.Count);
                // A reference id and its snapshot must both be present or both be absent.
                Check((c.ReferenceId is not null) == (c.ReferenceSnapshot is not null));
                if (c.ReferenceSnapshot is { } reference)
                    Check(reference.Id == c.ReferenceId && reference.SeriesId == c.SeriesId && reference.EntryType == c.Kind
                        && Text(reference.Title, 240, true) && Text(reference.BodyMarkdown, 32000)
                        && Text(reference.Aliases, 4000) && reference.Revision > 0);
                break;
            case LocalKnowledgeClaim c:
                Check(Id(c.Id) && Id(c.SeriesId) && Id(c.BookId) && Id(c.RunId) && Id(c.ExtractedId)
                    && Id(c.EntityId) && Hash(c.Fingerprint) && c.Revision >= 0);
                AssertionValue(c.Assertion);
                // A claim needs one to eight evidence items.
                Check(c.Evidence is { Count: > 0 and <= 8 });
                // Recomputing the id proves the fingerprint and evidence are the ones the id was
                // built from.
                Check(c.Id == ClaimId(c.Fingerprint, c.Evidence));
                foreach (var evidence in c.Evidence)
                    Check(Id(evidence.ChunkId) && Id(evidence.ChapterId) && Hash(evidence.SourceHash)
                        && evidence.Offset >= 0 && Text(evidence.Quote, 2000, true));
                break;
            case LocalKnowledgeDecision d:
                Check(Id(d.Id) && Id(d.SeriesId) && Id(d.ClaimId) && Hash(d.Fingerprint)
                    && d.Id == DecisionId(d.Fingerprint) && d.Revision >= 0 && d.History is { Count: > 0 and <= 1000 });
                foreach (var entry in d.History)
                {
                    // An entry carries a correction exactly when its decision is "corrected", and
                    // that correction must pass the same assertion rules.
                    Check(entry is not null && entry.Decision is "confirmed" or "rejected" or "corrected" or "unconfirmed"
                        && entry.At != default && Text(entry.Note, 4000) && ((entry.Decision == "corrected") == (entry.Correction is not null)));
                    if (entry.Correction is { } correction) AssertionValue(correction);
                    if (entry.Reconciliations is { } reconciliations)
                    {
                        // Reconciliations appear only on rejected or corrected entries, number 1
                        // to 2000, and repeat no (Kind, RecordId) pair.
                        Check(entry.Decision is "rejected" or "corrected" && reconciliations.Count is > 0 and <= 2000
                            && reconciliations.Select(r => (r.Kind, r.RecordId)).Distinct().Count() == reconciliations.Count);
                        foreach (var r in reconciliations)
                            Check(r is not null && r.Kind is "reference" or "event" && Id(r.RecordId) && Hash(r.RecordHash) && r.At != default);
                    }
                }
                break;
            default:
                throw new InvalidDataException("Unsupported knowledge record.");
        }
    }

    /// <summary>
    /// The throwing UTF-8 encoder fails on an unpaired surrogate, so such strings count as invalid
    /// text.
    /// </summary>
    private static bool ValidUnicode(string value)
    {
        try { new System.Text.UTF8Encoding(false, true).GetByteCount(value); return true; }
        catch (System.Text.EncoderFallbackException) { return false; }
    }

    public static void ValidateProof(LocalKnowledgeClaim c, LocalBookAnalysisRun run,
        IReadOnlyList<LocalBookAnalysisChunk> chunks)
    {
        Validate(c);
        // Takes the first extracted item with the claim's ExtractedId across all chunks.
        var extracted = chunks.SelectMany(x => x.Extracted).FirstOrDefault(e => e.Id == c.ExtractedId);
        // Serialized comparison makes the stored assertion equal to the one rebuilt from the
        // extraction and the evidence identical in content and order.
        if (run.Id != c.RunId || run.BookId != c.BookId || run.SeriesId != c.SeriesId || extracted is null
            || Fingerprint(c.BookId, extracted) != c.Fingerprint || EntityId(c.BookId, extracted) != c.EntityId
            // Author records may extend or revise their presentation, but never the original extraction.
            || JsonSerializer.Serialize(Assertion(extracted)) != JsonSerializer.Serialize(c.Assertion)
            || JsonSerializer.Serialize(extracted.Evidence) != JsonSerializer.Serialize(c.Evidence))
            throw new InvalidDataException("Knowledge must preserve the validated original extraction and exact source proof.");
        ContinuityRecords.ValidateAnalysisGraph(run, chunks, false);
    }

    /// <summary>
    /// DoesNotReturnIf(false) lets flow analysis treat the checked condition as true after the
    /// call.
    /// </summary>
    internal static void Check([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool valid)
    {
        if (!valid) throw new InvalidDataException("Invalid continuity knowledge data.");
    }
    /// <summary>
    /// Null always fails, and length is counted in UTF-16 code units. With required set,
    /// whitespace-only text also fails.
    /// </summary>
    internal static bool Text(string? s, int max, bool required = false) =>
        s is not null && s.Length <= max && (!required || !string.IsNullOrWhiteSpace(s)) && ValidUnicode(s);
    /// <summary>
    /// Accepts exactly 64 hex characters, with no uppercase letters.
    /// </summary>
    internal static bool Hash(string? s) => s is { Length: 64 } && s.All(c => char.IsAsciiHexDigit(c) && !char.IsUpper(c));
}

public sealed record LocalLibraryInfo(Guid Id, string Title, int FormatVersion);
