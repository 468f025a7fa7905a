/*
 * Decides which knowledge claims a continuity search may use, by requiring every claim to rest,
 * all the way down, on chunk analysis whose sources and supporting context still fall inside the
 * search scope. CaptureAsync loads the series' claims and review decisions, projects them in
 * batches and wraps the in-scope results in a Snapshot. The Snapshot follows each claim to the
 * completed chunks that extracted it, then to the claims those chunks were given as context, and
 * repeats. Results are memoized per claim, chunk and run, so one Snapshot can answer many
 * questions for a single scope.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Belretor.Core.Library;

namespace Belretor.Desktop.Agents;

internal sealed partial class ContinuityInputEligibility(ILocalLibrary library, ILocalKnowledgeLibrary knowledge,
    ILocalBookAnalysisLibrary analysis)
{
    /// <summary>
    /// Every supporting-context document must carry exactly this value at source.schema, or its
    /// chunk is refused.
    /// </summary>
    internal const string BoundaryVersion = "effective-source-boundary-v1";

    public async Task<Snapshot> CaptureAsync(ContinuitySearchScope scope, CancellationToken ct)
    {
        var claims = (await knowledge.ListKnowledgeClaimsAsync(scope.Grant.SeriesId, ct)).ToDictionary(c => c.Id);
        var decisions = (await knowledge.ListKnowledgeDecisionsAsync(scope.Grant.SeriesId, ct)).ToDictionary(d => d.Fingerprint);
        var gate = new ContinuityKnowledgeService(library, knowledge, analysis);
        var projected = new Dictionary<Guid, LocalKnowledgeProjection>();
        // Projection runs in slices of 2000 claim ids; only projections that the scope allows are
        // kept, and later lookups treat any other claim as unusable.
        foreach (var batch in claims.Keys.Chunk(2000))
        {
            var rows = await gate.ProjectBatchAsync(scope.Grant, batch, [], ct);
            foreach (var row in rows.Claims) if (scope.Allows(row.Value)) projected[row.Key] = row.Value;
        }
        return new Snapshot(scope, analysis, claims, decisions, projected, ct);
    }

    internal sealed partial class Snapshot(ContinuitySearchScope scope, ILocalBookAnalysisLibrary analysis,
        IReadOnlyDictionary<Guid, LocalKnowledgeClaim> claims, IReadOnlyDictionary<string, LocalKnowledgeDecision> decisions,
        IReadOnlyDictionary<Guid, LocalKnowledgeProjection> projected, CancellationToken ct)
    {
        /// <summary>
        /// Per-instance memo tables, including null results, so a repeated miss is not recomputed;
        /// the instance is not synchronized.
        /// </summary>
        private readonly Dictionary<Guid, (LocalBookAnalysisRun Run, IReadOnlyDictionary<Guid, LocalBookAnalysisChunk> Chunks)?> runs = [];
        private readonly Dictionary<Guid, IReadOnlyList<Guid>?> claimInputs = [];
        private readonly Dictionary<Guid, bool> completeClaims = [];
        private readonly Dictionary<Guid, IReadOnlyList<Guid>?> chunkInputs = [];
        /// <summary>
        /// Chunks currently being expanded by ChunkInputs, used to detect cycles among chunk plan
        /// inputs.
        /// </summary>
        private readonly HashSet<Guid> readingChunks = [];
        /// <summary>
        /// Evidence quoted by claims that reviewers marked rejected or corrected; source text
        /// overlapping it cannot support other analysis.
        /// </summary>
        private readonly LocalAnalysisEvidence[] overriddenSources = claims.Values
            .Where(c => decisions.GetValueOrDefault(c.Fingerprint)?.Current.Decision
                is "rejected" or "corrected")
            .SelectMany(c => c.Evidence).ToArray();

        /// <summary>
        /// True when the scope is narrower than the grant: passage limits, a POV or book cutoff
        /// lens, or a granted source whose book or chapter lies outside the scope.
        /// </summary>
        private bool Restricted => scope.HasPassageRestrictions || scope.Grant.Lens.HasPov
            || scope.Grant.Lens.CutoffBookId is not null
            || scope.Grant.Sources.Any(s => !scope.BookIds.Contains(s.BookId) || !scope.ChapterIds.Contains(s.ChapterId));

        public async Task<IReadOnlyDictionary<Guid, LocalKnowledgeProjection>> ProjectClaimsAsync(IEnumerable<Guid> ids)
        {
            var result = new Dictionary<Guid, LocalKnowledgeProjection>();
            // Duplicates are checked once; the indexer cannot miss because a claim is only allowed
            // after ClaimInputsAsync found it in projected.
            foreach (var id in ids.Distinct()) if (await AllowsClaimAsync(id)) result[id] = projected[id];
            return result;
        }

        /// <summary>
        /// Breadth-first walk over the transitive claim inputs; the answer is true only if every
        /// reached claim resolves. Only the starting id's answer is memoized.
        /// </summary>
        private async Task<bool> AllowsClaimAsync(Guid id)
        {
            if (completeClaims.TryGetValue(id, out var complete)) return complete;
            var pending = new Queue<Guid>();
            var visited = new HashSet<Guid>();
            pending.Enqueue(id);
            while (pending.TryDequeue(out var current))
            {
                if (visited.Add(current))
                {
                    // More than 2000 distinct claims in the closure is treated as unusable rather
                    // than walked further.
                    if (visited.Count > 2000) return completeClaims[id] = false;
                    var inputs = await ClaimInputsAsync(current);
                    if (inputs is null) return completeClaims[id] = false;
                    foreach (var input in inputs) pending.Enqueue(input);
                }
            }
            return completeClaims[id] = true;
        }

        private async Task<IReadOnlyList<Guid>?> ClaimInputsAsync(Guid id)
        {
            if (claimInputs.TryGetValue(id, out var cached)) return cached;
            // Unknown, unprojected or out-of-scope-book claims have no usable basis.
            if (!claims.TryGetValue(id, out var claim) || !projected.ContainsKey(id) || !scope.BookIds.Contains(claim.BookId))
                return claimInputs[id] = null;
            // A confirmed or corrected decision settles the claim itself, so it depends on no
            // further claims.
            if (decisions.GetValueOrDefault(claim.Fingerprint)?.Current.Decision
                    is "confirmed" or "corrected")
                return claimInputs[id] = [];
            var selected = await RunAsync(claim.BookId, claim.RunId);
            if (selected is null) return claimInputs[id] = null;
            // Every complete chunk that extracted this claim must resolve; one failing chunk
            // rejects the claim even if another resolves.
            var chunks = selected.Value.Chunks.Values
                .Where(c => c.State == "complete"
                    && c.Extracted.Any(e => e.Id == claim.ExtractedId)).ToArray();
            if (chunks.Length == 0) return claimInputs[id] = null;
            var inputs = new HashSet<Guid>();
            foreach (var chunk in chunks)
            {
                var chunkInputs = ChunkInputs(chunk, selected.Value.Chunks);
                if (chunkInputs is null) return claimInputs[id] = null;
                inputs.UnionWith(chunkInputs);
            }
            return claimInputs[id] = [.. inputs];
        }

        public async Task<bool> AllowsChunkAsync(LocalBookAnalysisChunk chunk,
            IReadOnlyDictionary<Guid, LocalBookAnalysisChunk> chunks)
        {
            var inputs = ChunkInputs(chunk, chunks);
            if (inputs is null) return false;
            foreach (var claim in inputs)
                if (!await AllowsClaimAsync(claim)) return false;
            return true;
        }

        private IReadOnlyList<Guid>? ChunkInputs(LocalBookAnalysisChunk chunk,
            IReadOnlyDictionary<Guid, LocalBookAnalysisChunk> chunks)
        {
            if (chunkInputs.TryGetValue(chunk.Id, out var cached)) return cached;
            // Re-entering a chunk that is still being read means a cycle in plan inputs, reported
            // as null; the outer chunks then cache null too.
            if (!readingChunks.Add(chunk.Id)) return null;
            try
            {
                var owned = ReadChunkInputs(chunk, chunks);
                if (owned is null) return chunkInputs[chunk.Id] = null;
                var inputs = owned.ToHashSet();
                foreach (var inputId in chunk.Plan.Inputs)
                {
                    // Each planned input chunk must exist in the same run and be complete before
                    // its own inputs are merged in.
                    if (!chunks.TryGetValue(inputId, out var input) || input.State != "complete")
                        return chunkInputs[chunk.Id] = null;
                    var nested = ChunkInputs(input, chunks);
                    if (nested is null) return chunkInputs[chunk.Id] = null;
                    inputs.UnionWith(nested);
                }
                return chunkInputs[chunk.Id] = [.. inputs];
            }
            finally { readingChunks.Remove(chunk.Id); }
        }

        /// <summary>The claims a completed chunk was given as supporting context, or null when its
        /// source or context no longer stands under this scope.</summary>
        private IReadOnlyList<Guid>? ReadChunkInputs(LocalBookAnalysisChunk chunk,
            IReadOnlyDictionary<Guid, LocalBookAnalysisChunk> chunks)
        {
            var sources = BookAnalysisService.SourceChunks(chunk.Plan, chunks);
            // Reject when any source text lies outside scope chapters or overlaps overridden
            // evidence, or when any finding or extraction quotes text that the sources do not
            // reproduce exactly.
            if (sources.Any(s => !scope.ChapterIds.Contains(s.Plan.ChapterId!.Value)
                    || OverriddenInput(s.Plan.ChapterId!.Value, s.Plan.SourceHash, s.Plan.Offset, s.Plan.Length))
                || chunk.Findings.SelectMany(f => f.Evidence).Concat(chunk.Extracted.SelectMany(e => e.Evidence))
                    .Any(e => !ExactSource(e, sources)))
                return null;
            // A chunk with no supporting context depended on no claims.
            if (chunk.SupportingContextJson.Length == 0) return [];
            using var context = JsonDocument.Parse(chunk.SupportingContextJson);
            var root = context.RootElement;
            // The context root must have exactly these nine properties and the current boundary
            // schema; under a restricted scope every listed chapter must also be in scope, and an
            // entry lacking an id is refused.
            if (!Shape(root, "source", "pov", "books", "chapters", "selectedTarget", "supplementalReferences", "claims", "retrieval", "history")
                || !root.GetProperty("source").TryGetProperty("schema", out var schema) || schema.GetString() != BoundaryVersion
                || Restricted && root.GetProperty("chapters").EnumerateArray().Any(c =>
                    !c.TryGetProperty("id", out var id) || !scope.ChapterIds.Contains(id.GetGuid())))
                return null;
            var retrieval = root.GetProperty("retrieval");
            // Claim ids are gathered from the claims list and from retrieval.results when present,
            // under either property casing.
            var used = root.GetProperty("claims").EnumerateArray()
                .Concat(retrieval.TryGetProperty("results", out var results) ? results.EnumerateArray() : []);
            var ids = new List<Guid>();
            foreach (var item in used)
                if (item.TryGetProperty("ClaimIds", out var claimIds) || item.TryGetProperty("claimIds", out claimIds))
                    ids.AddRange(claimIds.EnumerateArray().Select(id => id.GetGuid()));
            return ids.Distinct().ToArray();
        }

        /// <summary>
        /// Same chapter and either a different source hash or overlapping half-open ranges; e.g.
        /// evidence at 40 with a 10-character quote covers [40,50), so a source at offset 45
        /// overlaps. Long arithmetic avoids int overflow.
        /// </summary>
        private bool OverriddenInput(Guid chapterId, string hash, int offset, int length)
            => overriddenSources.Any(e => e.ChapterId == chapterId
                && (e.SourceHash != hash
                    || offset < e.Offset + (long)e.Quote.Length && e.Offset < offset + (long)length));

        private static bool Shape(JsonElement value, params string[] fields)
        {
            if (value.ValueKind != JsonValueKind.Object) return false;
            var names = value.EnumerateObject().Select(p => p.Name).ToArray();
            // Property names must match the field list exactly under ordinal comparison, with no
            // duplicates and no extras.
            return names.Length == fields.Length && names.Distinct(StringComparer.Ordinal).Count() == fields.Length
                && names.All(p => fields.Contains(p, StringComparer.Ordinal));
        }

        /// <summary>
        /// Stitches the quote across source chunks of the same chapter and hash in offset order.
        /// E.g. quote at 95, length 10: chunk [0,100) matches 5 characters, then a chunk at 100
        /// must supply the rest; a chunk starting at 110 instead leaves a gap and fails.
        /// </summary>
        private static bool ExactSource(LocalAnalysisEvidence evidence, IReadOnlyList<LocalBookAnalysisChunk> sources)
        {
            var offset = 0;
            foreach (var source in sources.Where(s => s.Plan.ChapterId == evidence.ChapterId
                                                      && s.Plan.SourceHash == evidence.SourceHash).OrderBy(s => s.Plan.Offset))
            {
                var quoteOffset = (long)evidence.Offset + offset;
                if (quoteOffset < source.Plan.Offset) return false;
                // Chunks ending before the unmatched part of the quote are skipped.
                if (quoteOffset >= source.Plan.Offset + source.Text.Length) continue;
                var start = checked((int)(quoteOffset - source.Plan.Offset));
                var count = Math.Min(source.Text.Length - start, evidence.Quote.Length - offset);
                if (!source.Text.AsSpan(start, count).SequenceEqual(evidence.Quote.AsSpan(offset, count))) return false;
                offset += count;
                if (offset == evidence.Quote.Length) return true;
            }
            return false;
        }

        private async Task<(LocalBookAnalysisRun Run, IReadOnlyDictionary<Guid, LocalBookAnalysisChunk> Chunks)?> RunAsync(Guid book, Guid id)
        {
            if (runs.TryGetValue(id, out var cached)) return cached;
            // The run must appear in this book's run list and belong to the granted series; a
            // missing run is cached as null.
            var run = (await analysis.ListBookAnalysisRunsAsync(book, ct)).SingleOrDefault(r => r.Id == id && r.SeriesId == scope.Grant.SeriesId);
            if (run is null) return runs[id] = null;
            var chunks = (await analysis.ListBookAnalysisChunksAsync(id, ct)).ToDictionary(c => c.Id);
            return runs[id] = (run, chunks);
        }

    }
}
