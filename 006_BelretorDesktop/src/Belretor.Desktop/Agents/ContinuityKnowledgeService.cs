/*
 * Builds a spoiler-limited, author-aware view of one series' knowledge for agents. ImportAsync
 * copies facts extracted by completed analysis chunks into persisted entities and claims with
 * deterministic ids. CaptureAsync issues a grant that records the library id, the lens, a snapshot
 * of visible chapters with their content hashes in reading order, a hash of all author notes and
 * decisions, and the point-of-view entity ids. IsCurrentAsync recomputes each of these, and the
 * projection methods check it before and after reading, so any change in between yields an empty
 * answer. ProjectBatchAsync reveals claims and candidates only when every quoted span still
 * matches exactly and no rejected or corrected claim overlaps it. ProjectAuthorRecordsAsync
 * instead returns author-written bible entries and timeline events.
 */
using System.Text.Json;
using Belretor.Core.Library;

namespace Belretor.Desktop.Agents;
/// <summary>
///     Projects saved chapters into an atomically-validated author-approved knowledge view.
/// </summary>
public sealed class ContinuityKnowledgeService
{
    /// <summary>
    /// Source of books, series, chapters and bible entries. It is also type-tested for
    /// ILocalContinuityLibrary and ILocalAgentProposalLibrary to reach extra records when the
    /// instance supports them.
    /// </summary>
    private readonly ILocalLibrary library;

    /// <summary>
    /// Per-series store of entities, claims and the author's decisions on claim fingerprints.
    /// </summary>
    private readonly ILocalKnowledgeLibrary knowledge;

    /// <summary>
    /// Per-book analysis runs, chunks and review decisions; this class only reads from it.
    /// </summary>
    private readonly ILocalBookAnalysisLibrary analysis;

    /// <summary>
    ///     Creates the service.
    /// </summary>
    /// <param name="library">Agent-safe library.</param>
    /// <param name="knowledge">Knowledge persistence.</param>
    /// <param name="analysis">Read-only analysis evidence.</param>
    public ContinuityKnowledgeService(ILocalLibrary library, ILocalKnowledgeLibrary knowledge, ILocalBookAnalysisLibrary analysis)
    {
        this.library = library;
        this.knowledge = knowledge;
        this.analysis = analysis;
    }

    /// <summary>
    ///     Imports verified analysis candidates with at-most-once stable identity.
    /// </summary>
    /// <param name="seriesId">Series.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Task.</returns>
    public async Task ImportAsync(Guid seriesId, CancellationToken ct = default)
    {
        // Existing entities and claims are held in dictionaries keyed by id. Each save also
        // updates them, so the same extracted item seen again, in this import or a later one, is
        // saved at most once.
        var owned = await knowledge.ListKnowledgeEntitiesAsync(seriesId, ct);
        var entities = owned.ToDictionary(e => e.Id);
        var ownedC = await knowledge.ListKnowledgeClaimsAsync(seriesId, ct);
        var claims = ownedC.ToDictionary(c => c.Id);
        var all = await library.ListBooksAsync(ct);
        foreach (var book in all.Where(b => b.SeriesId == seriesId))
        {
            var candidates = await analysis.ListBookAnalysisRunsAsync(book.Id, ct);
            // Runs are walked oldest first, with ties broken by id. When two runs yield the same
            // claim id, only the earliest run's id and evidence id are recorded.
            foreach (var run in candidates.OrderBy(r => r.CreatedAt).ThenBy(r => r.Id))
            {
                var complete = await analysis.ListBookAnalysisChunksAsync(run.Id, ct);
                // Only chunks whose State is exactly "complete" contribute. Each extracted item in
                // them becomes one candidate claim.
                foreach (var evidence in complete.Where(c => c.State == "complete").SelectMany(c => c.Extracted))
                {
                    var fingerprint = LocalKnowledgeRules.Fingerprint(book.Id, evidence);
                    // The claim id depends on the fingerprint and the evidence. If an identical
                    // claim is already stored, nothing is saved for this item, not even its
                    // entity.
                    var id = LocalKnowledgeRules.ClaimId(fingerprint, evidence.Evidence);
                    if (claims.ContainsKey(id))
                    {
                        continue;
                    }

                    // An entity is created only the first time its id appears. Later evidence for
                    // the same id does not update its name, kind or aliases.
                    var entityId = LocalKnowledgeRules.EntityId(book.Id, evidence);
                    if (!entities.ContainsKey(entityId))
                    {
                        // Aliases are split on commas, semicolons and line breaks, then trimmed.
                        // Entries of 1 to 240 characters are kept, case-insensitive duplicates are
                        // dropped after the first, and the list is capped at 64. Example: "Ann;
                        // ann , ,Annie" yields the parts "Ann", " ann ", " ", "Annie". The blank
                        // part is trimmed to nothing and dropped, "ann" repeats "Ann", and the
                        // result is ["Ann", "Annie"].
                        var aliases = evidence.Aliases.Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries)
                            .Select(a => a.Trim())
                            .Where(a => a.Length is > 0 and <= 240)
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .Take(64)
                            .ToArray();
                        // The stored entity returned by the save replaces the local entry, so
                        // later lookups see what was persisted.
                        entities[entityId] = await knowledge.SaveKnowledgeEntityAsync(
                            new LocalKnowledgeEntity(entityId, seriesId, evidence.Kind, evidence.Name, aliases, 0),
                            ct);
                    }

                    // The claim keeps its full provenance (series, book, run, extracted item,
                    // entity and fingerprint) plus the assertion derived from the evidence and the
                    // quoted evidence spans.
                    claims[id] = await knowledge.SaveKnowledgeClaimAsync(
                        new LocalKnowledgeClaim
                        (
                            id,
                            seriesId,
                            book.Id,
                            run.Id,
                            evidence.Id,
                            entityId,
                            fingerprint,
                            LocalKnowledgeRules.Assertion(evidence),
                            evidence.Evidence,
                            0
                        ),
                        ct);
                }
            }
        }
    }

    /// <summary>
    ///     Creates a grant bound to the saved cutoff and exact snapshot required to read it.
    /// </summary>
    /// <param name="seriesId">Series owning the lens.</param>
    /// <param name="lens">Requested knowledge lens.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Immutable capability.</returns>
    public async Task<LocalKnowledgeGrant> CaptureAsync(Guid seriesId, LocalKnowledgeLens? lens = null, CancellationToken ct = default)
    {
        // A missing lens means no cutoff and no point of view, so the grant covers every chapter
        // of the series.
        lens ??= new LocalKnowledgeLens(null, null, null);

        // Because && binds tighter than ||, this rejects an unknown series, or a chapter cutoff
        // given without its book.
        if (!(await library.ListSeriesAsync(ct)).Any(s => s.Id == seriesId) ||
            lens.CutoffChapterId is not null &&
            lens.CutoffBookId is null)
        {
            throw new InvalidDataException("Choose a valid series and stable reading cutoff.");
        }

        // A point-of-view entity must already exist in this series with Kind "character".
        if (lens.PovEntityId is { } pov && !(await knowledge.ListKnowledgeEntitiesAsync(seriesId, ct)).Any(e => e.Id == pov && e.Kind == "character"))
            throw new InvalidDataException("Choose an identified character from this series.");
        var entities = await knowledge.ListKnowledgeEntitiesAsync(seriesId, ct);
        // The point-of-view ids start as the single selected entity, or none.
        Guid[] equivalents = lens.PovEntityId is { } selected ? [selected] : [];
        // A reference id replaces the ids with every character entity linked to that bible entry.
        // The bible lookup runs only when no entity was chosen. At least one linked entity is
        // required, so an unlinked character cannot be used as a viewpoint.
        if (lens.PovReferenceId is { } referenceId)
        {
            if (lens.PovEntityId is null && !(await library.ListBibleEntriesAsync(seriesId, ct))
                .Any(e => e.Id == referenceId && e.EntryType is "character"))
            {
                throw new InvalidDataException("Choose a saved character from this series.");
            }
            equivalents = entities.Where(e => e.Kind == "character" && e.ReferenceId == referenceId).Select(e => e.Id).ToArray();
            if (equivalents.Length == 0)
            {
                throw new InvalidDataException("Link this saved character to at least one provisional identity before choosing its point of view.");
            }
        }
        // Narrow throws when the cutoff book or chapter is no longer present, so a grant is never
        // issued for a vanished cutoff.
        var sources = await CurrentSourcesAsync(seriesId, ct);
        return new LocalKnowledgeGrant(library.Info.Id, seriesId, lens, Narrow(sources, lens), await ContextFingerprintAsync(seriesId, ct), equivalents);
    }

    /// <summary>
    ///     Applies grant, source, continuity-note, and catalogue currentness tokens.
    /// </summary>
    /// <param name="grant">Grant to check.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>True when current and issuing instance is valid.</returns>
    public async Task<bool> IsCurrentAsync(LocalKnowledgeGrant grant, CancellationToken ct = default)
    {
        // Any InvalidDataException raised while rechecking, such as Narrow reporting a vanished
        // cutoff, makes the grant stale instead of failing the caller.
        try
        {
            var entities = await knowledge.ListKnowledgeEntitiesAsync(grant.SeriesId, ct);
            Guid[] equivalents;
            // The point-of-view ids are rebuilt as in CaptureAsync. If the reference entry is gone
            // or no longer a character, the list is empty. When a reference id is present, any
            // selected entity id is ignored.
            if (grant.Lens.PovReferenceId is { } reference)
            {
                equivalents = (await library.ListBibleEntriesAsync(grant.SeriesId, ct)).Any(e => e.Id == reference && e.EntryType == "character")
                    ? entities.Where(e => e.Kind == "character" && e.ReferenceId == reference).Select(e => e.Id).Order().ToArray()
                    : [];
            }
            else if (grant.Lens.PovEntityId is { } selected && entities.Any(e => e.Id == selected && e.Kind == "character"))
                equivalents = [selected];
            else
            {
                equivalents = [];
            }

            // The rebuilt ids must equal the grant's ids element by element. A lens with HasPov
            // set must still resolve to at least one id.
            if (!equivalents.SequenceEqual(grant.PovEntityIds) || grant.Lens.HasPov && equivalents.Length == 0)
            {
                return false;
            }

            // The short-circuit order means the costlier author-note hash and chapter re-read run
            // only when the earlier checks pass. Sources are compared on book, chapter, hash and
            // reading order alike, so editing, adding or reordering any visible chapter
            // invalidates the grant.
            return grant.LibraryId == library.Info.Id &&
                grant.ContextFingerprint == await ContextFingerprintAsync(grant.SeriesId, ct) &&
                grant.Sources.SequenceEqual(Narrow(await CurrentSourcesAsync(grant.SeriesId, ct), grant.Lens));
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    ///     Hashes mutable author notes used by accepted scratch context.
    /// </summary>
    /// <param name="seriesId">Series.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Context token.</returns>
    private async Task<string> ContextFingerprintAsync(Guid seriesId, CancellationToken ct)
    {
        // Review decisions come from analysis for every book in the series. Pulse decisions are
        // added only when the library supports continuity records.
        var reviewDecisions = new List<LocalReviewDecision>();
        var pulseDecisions = new List<LocalPulseDecision>();
        var books = await library.ListBooksAsync(ct);
        foreach (var book in books.Where(b => b.SeriesId == seriesId))
        {
            reviewDecisions.AddRange(await analysis.ListReviewDecisionsAsync(book.Id, ct));
            if (library is ILocalContinuityLibrary root)
                pulseDecisions.AddRange(await root.ListPulseDecisionsAsync(book.Id, ct));
        }
        // Every list is sorted by id, so the serialized text, and therefore the hash, does not
        // depend on the order the stores return rows in.
        var entities = (await knowledge.ListKnowledgeEntitiesAsync(seriesId, ct)).OrderBy(e => e.Id);
        var claims = (await knowledge.ListKnowledgeClaimsAsync(seriesId, ct)).OrderBy(c => c.Id);
        var decisions = (await knowledge.ListKnowledgeDecisionsAsync(seriesId, ct)).OrderBy(d => d.Id);
        var orderedReview = reviewDecisions.OrderBy(d => d.Id);
        var orderedPulse = pulseDecisions.OrderBy(d => d.Id);
        // Bible entries are reduced to their portable hashes before serialization.
        var bible = (await library.ListBibleEntriesAsync(seriesId, ct)).OrderBy(e => e.Id)
            .Select(e => LocalContinuityRules.PortableHash(e));
        // Without continuity support, links and events serialize as empty arrays. Their absence
        // then hashes the same way each time.
        var links = library is ILocalContinuityLibrary continuity ?
            (await continuity.ListReferenceSourcesAsync(seriesId, ct)).OrderBy(e => e.Id).ToArray() : [];
        var events = library is ILocalContinuityLibrary authoredEvents ?
            (await authoredEvents.ListTimelineEventsAsync(seriesId, ct)).OrderBy(e => e.Id).ToArray() : [];
        // All collections go into one anonymous object, are serialized with System.Text.Json and
        // hashed. A change to any serialized property of any row yields a new token, which
        // IsCurrentAsync treats as stale.
        return LocalBookAnalysisRules.Hash(JsonSerializer.Serialize(new { entities, claims, decisions, orderedReview, orderedPulse, bible, links, events }));
    }

    /// <summary>
    ///     Preserves accepted author notes that the latest such note covers, then returns analysis alone.
    /// </summary>
    /// <param name="grant">Current issuing grant.</param>
    /// <param name="entryId">Accepted continuity reference.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Authored or generated projection.</returns>
    public async Task<LocalKnowledgeProjection> ProjectReferenceAsync(LocalKnowledgeGrant grant, Guid entryId, CancellationToken ct = default)
    {
        // Runs the batch with one reference id and picks its "reference/{id}" key. It returns the
        // default value when the entry was not projected.
        return (await ProjectAuthorRecordsAsync(grant, [entryId], [], ct)).GetValueOrDefault("reference/" + entryId);
    }

    /// <summary>
    ///     Preserves accepted event corrections, otherwise returns analysis alone.
    /// </summary>
    /// <param name="grant">Current issuing grant.</param>
    /// <param name="eventId">Timeline note.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Authored or generated projection.</returns>
    public async Task<LocalKnowledgeProjection> ProjectEventAsync(LocalKnowledgeGrant grant, Guid eventId, CancellationToken ct = default)
    {
        // Runs the batch with one event id and picks its "event/{id}" key. It returns the default
        // value when the event was not projected.
        return (await ProjectAuthorRecordsAsync(grant, [], [eventId], ct)).GetValueOrDefault("event/" + eventId);
    }

    /// <summary>
    ///     Atomically projects accepted continuity rows under one grant check.
    /// </summary>
    /// <param name="grant">Current issuing grant.</param>
    /// <param name="referenceIds">Accepted source notes.</param>
    /// <param name="eventIds">Accepted timeline notes.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Projection keyed by kind/id.</returns>
    public async Task<IReadOnlyDictionary<string, LocalKnowledgeProjection>> ProjectAuthorRecordsAsync(LocalKnowledgeGrant grant, IReadOnlyList<Guid> referenceIds, IReadOnlyList<Guid> eventIds, CancellationToken ct = default)
    {
        Dictionary<string, LocalKnowledgeProjection> result = [];
        // The combined request is limited to 2,000 ids. A larger batch throws instead of being
        // truncated.
        if (referenceIds.Count + eventIds.Count > 2_000)
        {
            throw new InvalidDataException("Author projection batch is too large.");
        }

        // Author records are served only for a current grant with no point of view and no book
        // cutoff. Otherwise the result is empty.
        if (!await IsCurrentAsync(grant, ct) || grant.Lens.HasPov || grant.Lens.CutoffBookId is not null)
        {
            return result;
        }

        // Overrides are the decisions whose current state is "rejected" or "corrected".
        var ownedOv = await knowledge.ListKnowledgeDecisionsAsync(grant.SeriesId, ct);
        var overrides = ownedOv
            .Where(d => d.Current.Decision is "rejected" or "corrected")
            .ToArray();
        // Blocked claims are those whose fingerprint matches any override. Every chapter they cite
        // counts as blocked.
        var ownedCl = await knowledge.ListKnowledgeClaimsAsync(grant.SeriesId, ct);
        var blocked = ownedCl
            .Where(c => overrides.Any(d => d.Fingerprint == c.Fingerprint))
            .ToArray();
        var blockedChapters = blocked.SelectMany(c => c.Evidence).Select(e => e.ChapterId)
            .ToHashSet();
        var entities = await knowledge.ListKnowledgeEntitiesAsync(grant.SeriesId, ct);
        var links = library is ILocalContinuityLibrary continuity ?
            await continuity.ListReferenceSourcesAsync(grant.SeriesId, ct) : [];
        var proposals = library is ILocalContinuityLibrary proposalLibrary ?
            await proposalLibrary.ListContinuityProposalsAsync(grant.SeriesId, ct) : [];
        var legacyGenerated = new HashSet<Guid>();
        // The legacy proposal store is paged 50 accepted items at a time until NextOffset is null.
        // The store is only consulted when at least one override exists.
        if (overrides.Length > 0 && library is ILocalAgentProposalLibrary legacy)
        {
            int? offset = 0;
            while (offset.HasValue)
            {
                var page = await legacy.ListAgentReferenceProposalsPageAsync(grant.SeriesId, offset.Value, 50, "accepted", cancellationToken: ct);
                foreach (var item in page.Items)
                {
                    if (item.Proposal.AcceptedEntryId is { } accepted)
                        legacyGenerated.Add(accepted);
                }
                offset = page.NextOffset;
            }
        }
        // A record counts as author-owned here when any of these hold: it came from an accepted
        // legacy proposal, it is linked to an entity that has a blocked claim, it has a source
        // link in a blocked chapter, or it is the target or result of an accepted character, place
        // or lore proposal.
        bool authorOwned(Guid id) => legacyGenerated.Contains(id) ||
            entities.Any(e => e.ReferenceId == id && blocked.Any(c => c.EntityId == e.Id)) ||
            links.Any(l => l.EntryId == id && l.ChapterId is { } blockedChapter && blockedChapters.Contains(blockedChapter)) ||
            reconciled("character", id) || reconciled("place", id) || reconciled("lore", id);
        // True only when overrides exist and every one of them allows this kind, id and exact
        // current hash. Example: with two overrides where only one lists the record, the result is
        // false.
        bool changedExact(string kind, Guid id, string? hash) => overrides.Length > 0 &&
            overrides.All(d => d.Current.Reconciliations is { } values && values.Any(r => r.Allowed && r.Kind == kind && r.RecordId == id && r.RecordHash == hash));
        // A single override that disallows this exact kind, id and hash is enough to exclude the
        // record.
        bool notChanged(string kind, Guid id, string hash) =>
            overrides.Any(d => d.Current.Reconciliations is { } values && values.Any(r => !r.Allowed && r.Kind == kind && r.RecordId == id && r.RecordHash == hash));
        // Looks only at accepted proposals, and always returns false when there are no overrides.
        bool reconciled(string kind, Guid id) => overrides.Length > 0 && proposals.Any(p =>
            p.State == "accepted" && p.Kind == kind && (p.TargetId == id || p.AcceptedId == id));
        // An entry is returned when it was requested, is not disallowed at its current hash, and
        // is either untouched by overrides or explicitly allowed by all of them.
        bool recordIsCovered(LocalBibleEntry e) => referenceIds.Contains(e.Id) &&
            !notChanged("reference", e.Id, LocalContinuityRules.PortableHash(e)) &&
            (!authorOwned(e.Id) || changedExact("reference", e.Id, LocalContinuityRules.PortableHash(e)));
        // Events follow the same rule. An event counts as untouched when no accepted
        // timeline-event proposal covers it, its chapter is not blocked, and none of its character
        // or lore ids is author-owned.
        bool eventIsCovered(LocalTimelineEvent e)
        {
            if (!eventIds.Contains(e.Id) || notChanged("event", e.Id, LocalContinuityRules.PortableHash(e)))
            {
                return false;
            }
            if (!reconciled("timeline-event", e.Id) && !(e.ChapterId is { } chapter &&
                blockedChapters.Contains(chapter) || e.CharacterIds.Concat(e.LoreIds).Any(authorOwned)))
            {
                return true;
            }
            return changedExact("event", e.Id, LocalContinuityRules.PortableHash(e));
        }
        foreach (var entry in (await library.ListBibleEntriesAsync(grant.SeriesId, ct))
            .Where(recordIsCovered))
        {
            // Bible entries are returned with their markdown body and "author-note" as truth, with
            // empty evidence and claim lists.
            result["reference/" + entry.Id] = new(entry.BodyMarkdown, "author-note", [], [], false) { AuthorDecision = "author-written" };
        }
        if (library is ILocalContinuityLibrary root)
        {
            foreach (var item in (await root.ListTimelineEventsAsync(grant.SeriesId, ct)).Where(eventIsCovered))
            {
                // The event text is the title, when and notes joined by newlines.
                result["event/" + item.Id] = new(item.Title + "\n" + item.When + "\n" + item.Notes, "author-event", [], [], false) { AuthorDecision = "author-written" };
            }
        }
        // The grant is checked again after all reads. If anything changed meanwhile, every
        // collected record is discarded.
        return await IsCurrentAsync(grant, ct) ? result : [];
    }

    /// <summary>
    ///     Resolves names and aliases to stable provisional entities.
    /// </summary>
    /// <param name="seriesId">Series.</param>
    /// <param name="name">Exact historical or alias name.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Identities whose name or alias matches.</returns>
    public async Task<IReadOnlyList<LocalKnowledgeEntity>> ResolveAsync(Guid seriesId, string name, CancellationToken ct = default)
    {
        var owned = await knowledge.ListKnowledgeEntitiesAsync(seriesId, ct);
        // Matches the name or any alias case-insensitively but otherwise exactly, without
        // trimming. Several entities can match one name.
        return [.. owned.Where(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase) || e.Aliases.Contains(name, StringComparer.OrdinalIgnoreCase))];
    }

    /// <summary>
    ///     Narrows grant first, then reveals one claim only if every evidence span survives the cutoff.
    /// </summary>
    /// <param name="grant">Current grant.</param>
    /// <param name="id">Persisted claim ID.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Author-decided or unknown projection; empty when unavailable.</returns>
    public async Task<LocalKnowledgeProjection?> ProjectClaimAsync(LocalKnowledgeGrant grant, Guid id, CancellationToken ct = default)
    {
        // Runs the batch with one claim id. Returns null when the claim is unknown or not visible
        // under the grant.
        return (await ProjectBatchAsync(grant, [id], [], ct)).Claims!.GetValueOrDefault(id);
    }

    /// <summary>
    ///     Treats an analysis candidate as unknown while its evidence is still exact and visible.
    /// </summary>
    /// <param name="grant">Current grant.</param>
    /// <param name="candidate">Candidate projection shape.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Unknown projection; empty when unavailable.</returns>
    public async Task<LocalKnowledgeProjection?> ProjectAsync(LocalKnowledgeGrant grant, LocalKnowledgeCandidate candidate, CancellationToken ct = default)
    {
        // The candidate array always has one slot here, whether filled or empty, so
        // SingleOrDefault returns that projection or null.
        return (await ProjectBatchAsync(grant, [], [candidate], ct)).Candidates.SingleOrDefault();
    }

    /// <summary>
    /// Checks the grant, loads each needed chapter once, and projects claims and candidates
    /// together. Claims that are hidden or unknown are left out of the dictionary. Candidates map
    /// by position to a projection or null, and the grant is checked again before returning.
    /// </summary>
    public async Task<LocalKnowledgeBatch> ProjectBatchAsync(LocalKnowledgeGrant grant, IReadOnlyList<Guid> claimIds, IReadOnlyList<LocalKnowledgeCandidate> candidates, CancellationToken ct = default)
    {
        // Duplicate claim ids are refused up front; the ToDictionary calls below would otherwise
        // throw on the repeated key.
        if (claimIds.Count + candidates.Count > 2_000 || claimIds.Distinct().Count() != claimIds.Count)
        {
            throw new InvalidDataException("Knowledge projection batch is too large or duplicated.");
        }

        // A stale grant yields an empty batch whose candidate array still holds one null per
        // input.
        if (!await IsCurrentAsync(grant, ct))
            return empty();
        var allClaims = await knowledge.ListKnowledgeClaimsAsync(grant.SeriesId, ct);
        var claims = allClaims.ToDictionary(c => c.Id);
        var allDecisions = await knowledge.ListKnowledgeDecisionsAsync(grant.SeriesId, ct);
        // Decisions are keyed by claim fingerprint and hold only their current entry.
        var decisions = allDecisions.ToDictionary(d => d.Fingerprint, d => d.Current);
        // Only chapters in the grant's snapshot may be read, each with the hash captured at grant
        // time.
        var permitted = grant.Sources.ToDictionary(s => s.ChapterId);
        Dictionary<Guid, LocalChapter> chapters = [];
        // With a point-of-view lens, chapters cited by every claim in the series are also loaded.
        IEnumerable<LocalAnalysisEvidence> passageEvidence = grant.Lens.HasPov ? claims.Values.SelectMany(c => c.Evidence) : [];
        // The cited chapter ids are deduplicated, and chapters outside the snapshot are skipped.
        // One failed read empties the whole batch rather than returning a partial answer.
        foreach (var id in claimIds.Where(claims.ContainsKey).SelectMany(id => claims[id].Evidence)
                     .Concat(candidates.SelectMany(c => c.Evidence)).Concat(passageEvidence).Select(e => e.ChapterId)
                     .Distinct())
        {
            if (!permitted.ContainsKey(id))
            {
                continue;
            }

            try
            {
                chapters[id] = await library.ReadChapterAsync(id, ct);
            }
            catch (InvalidDataException)
            {
                return empty();
            }
        }
        // Evidence is exact only when it is non-empty and each span lies in a permitted chapter
        // whose snapshot hash, loaded series and content hash all match. The span must also pass
        // LocalBookAnalysisRules.Exact against the chapter text.
        bool exact(IReadOnlyList<LocalAnalysisEvidence> evidence) => evidence.Count > 0 && evidence.All(e =>
            permitted.TryGetValue(e.ChapterId, out var source) && source.Hash == e.SourceHash &&
            chapters.TryGetValue(e.ChapterId, out var chapter) && chapter.SeriesId == grant.SeriesId &&
            chapter.ContentHash == e.SourceHash && LocalBookAnalysisRules.Exact(chapter.BodyMarkdown, e));
        (LocalKnowledgeAssertion Value, LocalKnowledgeDecisionEntry? Decision) assertion(LocalKnowledgeClaim c)
        {
            var decision = decisions.GetValueOrDefault(c.Fingerprint);
            return (decision?.Correction ?? c.Assertion, decision);
        }
        bool overriding(LocalKnowledgeClaim c)
        {
            var decision = decisions.GetValueOrDefault(c.Fingerprint);
            return decision?.Decision is "rejected" or "corrected";
        }
        // Evidence of rejected or corrected claims, grouped by chapter, marks spans that other
        // claims must not touch.
        Dictionary<Guid, LocalAnalysisEvidence[]> overriddenSources = claims.Values.Where(overriding)
            .SelectMany(c => c.Evidence)
            .GroupBy(e => e.ChapterId).ToDictionary(g => g.Key, g => g.ToArray());
        // A claim is hidden when a span in an overridden chapter has a different source hash or
        // overlaps an overridden span. Example: an override at offset 100 with a 20-character
        // quote covers 100 to 119. Evidence at 115 of length 10 overlaps, because 115 < 120 and
        // 100 < 125. Evidence starting at 120 does not.
        bool overridden(LocalKnowledgeClaim c) => c.Evidence.Any(e =>
            overriddenSources.TryGetValue(e.ChapterId, out var hidden) && hidden.Any(p =>
                p.SourceHash != e.SourceHash || e.Offset < p.Offset + p.Quote.Length && p.Offset < e.Offset + e.Quote.Length));
        // Candidates use a coarser rule: any evidence in a chapter with overridden evidence blocks
        // them.
        var blockedChapters = overriddenSources.Keys.ToHashSet();
        Dictionary<Guid, LocalKnowledgeProjection?> projected = claimIds.Select(id => new { id, p = project(id) })
            .Where(x => x.p is not null).ToDictionary(x => x.id, x => x.p)!;
        // A candidate is rejected when any of these hold: its kind is not passage, reference,
        // history or summary; any point of view is set; a book cutoff is set and it is not a
        // passage; its evidence is not exact; its evidence touches a blocked chapter; a passage's
        // text differs from its quotes joined by newlines (quotes "A" and "B" require "A\nB"); or
        // any claim it cites would not project.
        var result = candidates.Select(c =>
        {
            return c.Kind is not ("passage" or "reference" or "history" or "summary")
                || grant.Lens.HasPov || grant.Lens.CutoffBookId is not null && c.Kind != "passage"
                || !exact(c.Evidence) || c.Evidence.Any(e => blockedChapters.Contains(e.ChapterId))
                || c.Kind == "passage" && c.Text != string.Join("\n", c.Evidence.Select(e => e.Quote))
                || c.ClaimIds.Any(id => project(id) is null)
                ? null
                : new LocalKnowledgeProjection(c.Text, "unknown", c.Evidence, c.ClaimIds, false);
        }).ToArray();
        return await IsCurrentAsync(grant, ct)
            ? new LocalKnowledgeBatch(new System.Collections.ObjectModel.ReadOnlyDictionary<Guid, LocalKnowledgeProjection>(projected), Array.AsReadOnly(result))
            : empty();

        // Reuses the loaded chapters and snapshot. A claim projects only when every span is in the
        // snapshot with its captured hash, in a loaded chapter of this series with a matching
        // content hash, and passes the exact-match rule.
        LocalKnowledgeProjection? project(Guid id)
        {
            if (!claims.TryGetValue(id, out var claim) ||
                overridden(claim) ||
                claim.Evidence.Any(e => !permitted.TryGetValue(e.ChapterId, out var source) ||
                    source.Hash != e.SourceHash)) return null;
            if (claim.Evidence.Any(e =>
                    !chapters.TryGetValue(e.ChapterId, out var chapter) || chapter.SeriesId != grant.SeriesId ||
                    chapter.ContentHash != e.SourceHash ||
                    !LocalBookAnalysisRules.Exact(chapter.BodyMarkdown, e))) return null;
            LocalKnowledgeProjection? projection = null;
            if (assertion(claim) is var decision)
            {
                // The text and truth come from the correction when one exists, otherwise from the
                // claim itself, alongside the claim's evidence and its own id.
                projection = new LocalKnowledgeProjection(decision.Value.Text,
                    decision.Value.Truth, claim.Evidence, [id], true);
            }
            return projection;
        }

        // The candidate array keeps the input length, filled with nulls, so callers reading
        // results by position stay aligned.
        LocalKnowledgeBatch empty() => new(new System.Collections.ObjectModel.ReadOnlyDictionary<Guid, LocalKnowledgeProjection>(new Dictionary<Guid, LocalKnowledgeProjection>()), Array.AsReadOnly(new LocalKnowledgeProjection[candidates.Count]));
    }

    /// <summary>
    ///     Re-validates that an existing immutable answer still greps in its snapshots and lens.
    /// </summary>
    /// <param name="grant">Current grant.</param>
    /// <param name="evidence">Quotes cited by an answer.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>True when response visibility still permits every quote.</returns>
    public async Task<bool> EvidenceEligibleAsync(LocalKnowledgeGrant grant, IReadOnlyList<LocalAnalysisEvidence> evidence, CancellationToken ct = default)
    {
        // Quotes are refused when they come from another library instance or when none are given.
        if (grant.LibraryId != library.Info.Id || evidence.Count == 0)
        {
            return false;
        }

        LocalKnowledgeSource[] now;
        try
        {
            // The current snapshot is rebuilt under the grant's lens. A vanished cutoff makes the
            // evidence ineligible.
            now = Narrow(await CurrentSourcesAsync(grant.SeriesId, ct), grant.Lens).ToArray();
        }
        catch (InvalidDataException)
        {
            return false;
        }
        // Each quote must appear with the same chapter and hash in both the grant's snapshot and
        // the current one. The chapter is then re-read and must still be in this series with that
        // hash and contain the quote exactly. One failing quote rejects the whole set.
        foreach (var e in evidence)
        {
            if (!grant.Sources.Any(s => s.ChapterId == e.ChapterId && s.Hash == e.SourceHash) ||
                !now.Any(s => s.ChapterId == e.ChapterId && s.Hash == e.SourceHash))
            {
                return false;
            }

            var chapter = await library.ReadChapterAsync(e.ChapterId, ct);
            if (chapter.SeriesId != grant.SeriesId || chapter.ContentHash != e.SourceHash ||
                !LocalBookAnalysisRules.Exact(chapter.BodyMarkdown, e))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    ///     Captures an ordered immutable source snapshot.
    /// </summary>
    /// <param name="seriesId">Series.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Sources in reading order.</returns>
    private async Task<IReadOnlyList<LocalKnowledgeSource>> CurrentSourcesAsync(Guid seriesId, CancellationToken ct)
    {
        List<LocalKnowledgeSource> sources = [];
        var all = await library.ListBooksAsync(ct);
        // Books are ordered by SortOrder then id, and chapters within each book the same way, so
        // the sequence is stable even when sort orders tie.
        foreach (var book in all.Where(b => b.SeriesId == seriesId).OrderBy(b => b.SortOrder).ThenBy(b => b.Id))
        {
            var chapters = await library.ListChaptersAsync(book.Id, ct);
            foreach (var chapterSummary in chapters.OrderBy(c => c.SortOrder).ThenBy(c => c.Id))
            {
                // Every chapter is read to obtain its current content hash.
                var chapter = await library.ReadChapterAsync(chapterSummary.Id, ct);
                // ReadingOrder is the zero-based position in this combined sequence. Example: a
                // first book with two chapters and a second with one give orders 0, 1 and 2.
                sources.Add(new LocalKnowledgeSource(book.Id, chapterSummary.Id, chapter.ContentHash, sources.Count));
            }
        }

        return sources;
    }

    /// <summary>
    ///     Filters a whole-series source list to the exact accessible spoiler cutoff.
    /// </summary>
    /// <param name="sources">All current sources in reading order.</param>
    /// <param name="lens">Reader cutoff.</param>
    /// <returns>Permitted prefix.</returns>
    private static IEnumerable<LocalKnowledgeSource> Narrow(IReadOnlyList<LocalKnowledgeSource> sources, LocalKnowledgeLens lens)
    {
        // Without a book cutoff, every source is visible.
        if (lens.CutoffBookId is not { } book)
        {
            return sources;
        }

        // Visible sources are those in the cutoff book, narrowed to the cutoff chapter when one is
        // set. A chapter that belongs to a different book matches nothing.
        var visible = sources.Where(s => s.BookId == book && (lens.CutoffChapterId is null || s.ChapterId == lens.CutoffChapterId)).ToArray();
        if (visible.Length == 0)
        {
            // Callers turn this into a stale grant or a refused capture.
            throw new InvalidDataException("The selected reading cutoff is no longer available.");
        }

        // The visible set is the prefix through the furthest visible reading order. Example: with
        // orders 0 to 5 and the cutoff book holding 3 and 4, the result is 0 to 4. A chapter
        // cutoff on order 3 gives 0 to 3.
        var last = visible.Max(s => s.ReadingOrder);
        return sources.Where(s => s.ReadingOrder <= last);
    }
}
