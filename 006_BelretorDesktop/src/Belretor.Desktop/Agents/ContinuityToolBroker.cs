/*
 * Issues short-lived capability tokens that let an out-of-process agent call a fixed catalogue of
 * continuity tools over a per-user local pipe, and enforces each token's series, book, chapter,
 * passage and context scope on every call. OpenSessionAsync checks a ContinuityRequestScope
 * against the library, records each granted chapter's content hash and an optional narrowed author
 * context, and stores a Grant under a random token. ListenAsync serves one request per pipe
 * connection and passes it to CallAsync. CallAsync runs one call at a time, checks the grant and
 * context before and after dispatching to read, proposal, pulse or analysis handlers, and routes
 * chapter access through a check that refuses any chapter whose hash changed since the grant
 * opened. Passages served by reads are recorded per grant, so later submissions can demand proof
 * that the text was read.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Belretor.AgentTools;
using Belretor.Core.Library;
using Belretor.Desktop.Continuity;

namespace Belretor.Desktop.Agents;

public sealed class ContinuityToolBroker : IAsyncDisposable
{
    /// <summary>
    /// One issued capability: frozen copies of the validated scope, with Chapters mapping each
    /// granted chapter id to the content hash captured at open time. Expires is absolute, and
    /// Context is the author context already intersected with the scope, or null when the library
    /// cannot build contexts.
    /// </summary>
    private sealed record Grant(ContinuityRequestScope Scope, FrozenSet<Guid> Books, FrozenDictionary<Guid, string> Chapters,
        FrozenSet<string> Tools, DateTimeOffset Expires, ContinuitySearchScope? Context)
    {
        /// <summary>
        /// Every (offset, length) window served by read_chapter_passage, per chapter, in the exact
        /// form ReadAsync computed it. EvidenceAsync, SubmitPulseAsync, SubmitAnalysisAsync and
        /// RequirePassageReadAsync consult it, and the last three require an exact tuple match. It
        /// is only touched while _calls is held.
        /// </summary>
        public readonly Dictionary<Guid, List<(int Offset, int Length)>> Reads = new();
        /// <summary>
        /// Counts CallAsync invocations against this grant; the 257th and later calls are refused.
        /// </summary>
        public int Calls;
    }

    /// <summary>
    /// Built only when the library also implements the knowledge and analysis interfaces; when
    /// null, context-dependent tools return empty pages or an unavailable search result, and a
    /// caller-supplied context scope is refused.
    /// </summary>
    private readonly ContinuityContextService? contexts;
    private readonly ContinuitySearchService? retrieval;
    /// <summary>
    /// Created only when the constructor receives no search service; these owned instances are the
    /// only ones DisposeAsync disposes.
    /// </summary>
    private readonly ContinuitySearchService? ownedSearch;
    private readonly OnnxEmbeddingService? ownedEmbedding;
    /// <summary>
    /// _libraryId is captured once so RequireGrant can refuse every token after the library reports
    /// a different identity.
    /// </summary>
    private readonly ILocalLibrary _library; private readonly ILocalContinuityLibrary _continuity; private readonly Guid _libraryId; private readonly TimeProvider _clock;
    /// <summary>
    /// _pipeDirectory is set only off Windows and is deleted recursively on disposal. _stop ends
    /// both the listener and any further calls.
    /// </summary>
    private readonly string _pipeName; private readonly string? _pipeDirectory; private readonly Task _listener; private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Keyed by the 64-character hex token with ordinal comparison, so tokens that differ only in
    /// letter case are distinct keys.
    /// </summary>
    private readonly ConcurrentDictionary<string, Grant> _grants = new(StringComparer.Ordinal);
    /// <summary>
    /// A single slot: pipe calls, direct CallAsync calls and RequirePassageReadAsync run one at a
    /// time, which also keeps Grant.Reads and Grant.Calls consistent without further locking.
    /// </summary>
    private readonly SemaphoreSlim _calls = new(1, 1);
    /// <summary>
    /// Receives the real exception message of a refused pipe request, while the pipe client only
    /// gets a generic refusal text.
    /// </summary>
    public event Action<string>? RequestRefused;
    /// <summary>
    /// A context is narrowed when its lens has a point of view or a cutoff book; narrowed grants
    /// mask book and chapter titles, hide books without context sources and return no pulse run.
    /// </summary>
    static bool IsNarrowed(Grant grant)
        => grant.Context is { } scope && (scope.Grant.Lens.HasPov || scope.Grant.Lens.CutoffBookId is not null);

    /// <summary>
    /// Reference projections omit portable hashes from bible entries, so an agent under a narrowed
    /// or passage-restricted context cannot prepare hash-checked updates from them.
    /// </summary>
    static bool IsReferenceProjection(Grant grant)
        => IsNarrowed(grant) || grant.Context?.HasPassageRestrictions == true;

    /// <summary>
    /// A chapter must be in the grant, and when a context exists it must also be in the context's
    /// chapter ids and backed by a context source whose book is granted. The &amp;&amp; binds
    /// tighter than ||, so the null-context case only needs the grant check.
    /// </summary>
    static bool AllowsChapter(Grant grant, Guid chapter)
        => grant.Chapters.ContainsKey(chapter) && (grant.Context is null || grant.Context.ChapterIds.Contains(chapter)
           && grant.Context.Grant.Sources.Any(source => source.ChapterId == chapter && grant.Books.Contains(source.BookId)));

    /// <summary>
    /// Grants bound to an analysis run, a pulse run or chunk, or an explicit draft selection are
    /// treated as draft inspection: RequirePassageAsync skips its knowledge check and reads are
    /// labelled as draft rather than established truth.
    /// </summary>
    static bool SourceInspection(Grant grant)
        => grant.Scope.AnalysisRunId is not null || grant.Scope.PulseRunId is not null
           || grant.Scope.PulseChunkKey is not null || grant.Scope.ExplicitDraftInput;

    /// <summary>
    /// Completes at once without a context; otherwise RequireCurrentAsync decides whether the
    /// captured context still holds.
    /// </summary>
    Task RequireContextAsync(Grant grant, CancellationToken ct)
        => contexts is null || grant.Context is null ? Task.CompletedTask : contexts.RequireCurrentAsync(grant.Context, ct);

    /// <summary>
    /// Refuses a passage unless the knowledge projection of the context accepts it as a
    /// single-evidence candidate. The casts of _library cannot fail here, because contexts is
    /// non-null only when the constructor found both interfaces on the library.
    /// </summary>
    async Task RequirePassageAsync(Grant grant, LocalChapter chapter, int offset, int length, CancellationToken ct)
    {
        if (SourceInspection(grant))
            return;
        // Zero-length reads happen when offset equals the body length; there is no text to
        // project, so they pass.
        if (grant.Context is null || contexts is null || length == 0)
            return;
        // ReadAsync has already clamped offset and length to the body, so this slice stays within
        // bounds.
        var text = chapter.BodyMarkdown[offset..(offset + length)];
        var projection = await new ContinuityKnowledgeService(_library, (ILocalKnowledgeLibrary)_library, (ILocalBookAnalysisLibrary)_library).ProjectAsync(
            grant.Context.Grant,
            new LocalKnowledgeCandidate("passage", text, [new LocalAnalysisEvidence(Guid.Empty, chapter.Id,
                chapter.ContentHash, offset, text)], []),
            ct);
        // A null projection means the context does not accept this prose as current knowledge, and
        // the read is refused before it is recorded in Grant.Reads.
        if (projection is null)
            throw new InvalidDataException("Raw prose is unavailable as current knowledge under this context. Use eligible entity evidence or select a draft explicitly.");
    }

    async Task<ContinuitySearchResult> SearchAsync(Grant grant, JsonElement args, CancellationToken ct)
    {
        // Without a search service or context, the caller gets a placeholder result with no hits
        // instead of an error.
        if (retrieval is null || grant.Context is null)
            return new ContinuitySearchResult("lexical", "unavailable", string.Empty, []);
        var query = Text(args, "query");
        // CallAsync has already capped limit at 100 for pagination; this tighter check applies
        // only to search, with a default of 5.
        var limit = Number(args, "limit", 5);
        if (limit is < 1 or > 50)
            throw new InvalidDataException("Invalid search limit.");
        return await retrieval.SearchAsync(grant.Context, query, limit, ct);
    }

    /// <summary>
    /// A null clock falls back to the system clock, which drives grant expiry and proposal
    /// timestamps.
    /// </summary>
    public ContinuityToolBroker(ILocalLibrary library, ILocalContinuityLibrary continuity, TimeProvider? clock = null, ContinuitySearchService? search = null)
    {(_library, _continuity, _clock) = (library, continuity, clock ?? TimeProvider.System);
     if (library is ILocalKnowledgeLibrary knowledge && library is ILocalBookAnalysisLibrary analysis)
     {
        if (search is null)
        {
            // No search service was supplied, so one is built on a local embedding model from the
            // default cache directory and owned by this broker.
            ownedEmbedding = new(new LocalEmbeddingModelManager(LocalEmbeddingModelManager.DefaultCacheDirectory, null, null));
            ownedSearch = new(library, knowledge, analysis, ownedEmbedding);
            search = ownedSearch;
        }
        contexts = new(library, search);
        retrieval = search;
     }
     // Read after the optional services are built; RequireGrant compares later identities against
     // this value.
     _libraryId = library.Info.Id;
     // On Windows a random pipe name is enough. On other systems the name is a socket path inside
     // a fresh directory under /tmp created with owner-only read, write and execute rights.
     if (OperatingSystem.IsWindows())
        _pipeName = "mdc-" + Guid.NewGuid().ToString("N");
     else
     {
        _pipeDirectory = Path.Combine("/tmp", "mdc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_pipeDirectory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        _pipeName = Path.Combine(_pipeDirectory, "ipc");
     }
     // The listener starts immediately and runs until DisposeAsync cancels _stop, so every field
     // it uses must be assigned above this line.
     _listener = ListenAsync();
    }

    /// <summary>
    /// Every check here throws InvalidDataException and leaves no grant behind; a token is minted
    /// only after all of them pass. The returned session carries the pipe name, the token and a
    /// callback that revokes only this token.
    /// </summary>
    public async Task<ContinuityToolSession> OpenSessionAsync(ContinuityRequestScope scope, CancellationToken cancellationToken = default)
    {
        // Size bounds: request id 1–100 characters, author request 1–8000, at most 200 books and
        // 1000 chapter ids, at least one tool, and every tool named exactly in the catalogue.
        if (scope.RequestId.Length is < 1 or > 100 || scope.AuthorRequest.Length is < 1 or > 8000
            || scope.BookIds.Count > 200 || scope.ChapterIds.Count > 1000 || scope.Tools.Count == 0
            || scope.Tools.Any(x => !ContinuityToolCatalog.All.Contains(x, StringComparer.Ordinal)))
            throw new InvalidDataException("Invalid continuity request.");
        if (!(await _library.ListSeriesAsync(cancellationToken)).Any(x => x.Id == scope.SeriesId))
            throw new InvalidDataException("Unknown series.");
        // Only books of the requested series are kept, so any requested book id from another
        // series fails the next check.
        var books = (await _library.ListBooksAsync(cancellationToken)).Where(x => x.SeriesId == scope.SeriesId).ToDictionary(x => x.Id);
        if (scope.BookIds.Any(x => !books.ContainsKey(x)))
            throw new InvalidDataException("Book outside request series.");
        // Fingerprints must cover exactly the distinct chapter ids, each as 64 hex digits. For
        // chapter ids [A, B, A], the keys must be exactly {A, B}; a missing or extra key fails.
        if (scope.ExpectedSourceHashes is { } expected && (!expected.Keys.Order().SequenceEqual(scope.ChapterIds.Distinct().Order()) || expected.Values.Any(hash => hash.Length != 64 || hash.Any(c => !Uri.IsHexDigit(c)))))
            throw new InvalidDataException("Invalid request source fingerprints.");
        var chapters = new Dictionary<Guid, string>();
        // Each distinct chapter must appear in at least one requested book; its current content
        // hash becomes the value every later ChapterAsync read is compared with.
        foreach (var id in scope.ChapterIds.Distinct())
        {
            var belongs = false;
            foreach (var book in scope.BookIds)
                if ((await _library.ListChaptersAsync(book, cancellationToken)).Any(x => x.Id == id))
                { belongs = true; break; }
            if (!belongs)
                throw new InvalidDataException("Chapter outside request books.");
            var chapter = await _library.ReadChapterAsync(id, cancellationToken);
            // When fingerprints were supplied, a chapter edited since the request was prepared
            // stops the request here instead of granting a newer text.
            if (scope.ExpectedSourceHashes is not null && chapter.ContentHash != scope.ExpectedSourceHashes[id])
                throw new InvalidDataException("The chapter changed after this request was prepared. Send again to use the saved version.");
            chapters[id] = chapter.ContentHash;
        }
        // Passage ranges must name a granted chapter, start at zero or later and span 1 to 120000
        // characters. Their end is not checked against the chapter length here; ReadAsync clamps
        // at read time.
        if (scope.PassageRanges.Any(x => !chapters.ContainsKey(x.ChapterId) || x.Offset < 0 || x.Length is < 1 or > 120000))
            throw new InvalidDataException("Invalid selected passage scope.");
        // A scope tied to a saved source chunk needs its owning run id and must match that chunk
        // exactly: one book, one chapter, one range of the chunk's offset and text length, and an
        // unchanged hash.
        if (scope.SourceChunkId is { } sourceId)
        {
            var source = (await _continuity.ListContinuitySourceChunksAsync(scope.SeriesId, scope.SourceRunId
                ?? throw new InvalidDataException("Missing continuity source owner."), cancellationToken))
                .SingleOrDefault(c => c.Id == sourceId);
            if (source is null || !scope.BookIds.SequenceEqual([source.BookId]) || !scope.ChapterIds.SequenceEqual([source.ChapterId])
                || !scope.PassageRanges.SequenceEqual([new ContinuityPassageRange(source.ChapterId, source.Offset, source.Text.Length)])
                || chapters[source.ChapterId] != source.SourceHash)
                throw new InvalidDataException("Continuity capability differs from its saved source plan.");
        }
        // Granting pulse submission needs one book and a pulse run that is still running in the
        // same series. It also needs the run's recorded hash for every granted chapter to equal
        // the hash captured above.
        if (scope.Tools.Contains("submit_pulse_analysis_chunk"))
        {
            if (scope.BookIds.Count != 1 || scope.PulseRunId is null)
                throw new InvalidDataException("Pulse requires an app-owned run.");
            var retained = await _continuity.ListPulseRunsAsync(scope.BookIds[0], cancellationToken);
            var run = retained.SingleOrDefault(x => x.Id == scope.PulseRunId);
            if (run is null || run.State != "running" || run.SeriesId != scope.SeriesId
                || chapters.Any(x => !run.SourceHashes.TryGetValue(x.Key, out var hash) || hash != x.Value))
                throw new InvalidDataException("Pulse run is no longer current.");
        }
        // Analysis submission tools are granted only for a running analysis run in the same series
        // whose plan contains the given chunk.
        if (scope.Tools.Any(t => t is "submit_review_chunk" or "submit_extraction_chunk"))
        {
            if (_library is not ILocalBookAnalysisLibrary analysis || scope.BookIds.Count != 1
                || scope.AnalysisRunId is not { } analysisId || scope.AnalysisChunkId is not { } chunkId)
                throw new InvalidDataException("Analysis requires an app-owned run and chunk.");
            var retained = await analysis.ListBookAnalysisRunsAsync(scope.BookIds[0], cancellationToken);
            var run = retained.SingleOrDefault(r => r.Id == analysisId);
            if (run is null || run.State != "running" || run.SeriesId != scope.SeriesId
                || !run.Plan.Any(p => p.Id == chunkId))
                throw new InvalidDataException("Unknown active analysis checkpoint.");
            var chunks = (await analysis.ListBookAnalysisChunksAsync(run.Id, cancellationToken)).ToDictionary(c => c.Id);
            // The granted chapters must equal the distinct chapters behind the chunk's source
            // chunks, with matching hashes. The review tool must be present exactly when the run
            // kind is review, and the author request must equal the run's.
            var source = BookAnalysisService.SourceChunks(chunks[chunkId].Plan, chunks);
            if (!chapters.Keys.Order().SequenceEqual(source.Select(c => c.Plan.ChapterId!.Value).Distinct().Order())
                || source.Any(c => chapters[c.Plan.ChapterId!.Value] != c.Plan.SourceHash)
                || scope.Tools.Contains("submit_review_chunk") != (run.Kind == "review")
                || scope.AuthorRequest != run.AuthorRequest)
                throw new InvalidDataException("Analysis capability differs from its immutable plan.");
            // A source-phase chunk may only be granted its own single passage range, so reads
            // cannot wander outside the planned chunk.
            if (chunks[chunkId].Plan.Phase == "source" &&
                !scope.PassageRanges.SequenceEqual([new ContinuityPassageRange(chunks[chunkId].Plan.ChapterId!.Value,
                    chunks[chunkId].Plan.Offset, chunks[chunkId].Plan.Length)]))
                throw new InvalidDataException("Analysis must use its exact bounded passage.");
        }
        var context = scope.ContextScope;
        if (contexts is not null)
        {
            // Without a supplied context one is captured: metadata-only when no books are
            // requested, otherwise for the requested books, with the chapter list passed as null
            // when none are named.
            context ??= scope.BookIds.Count == 0
                ? await contexts.CaptureMetadataAsync(scope.SeriesId, cancellationToken)
                : await contexts.CaptureAsync(scope.SeriesId, scope.BookIds, scope.ChapterIds.Count == 0 ? null : scope.ChapterIds,
                    null, cancellationToken);
            // A supplied or captured context must still be current and must cover the whole
            // requested scope before it is narrowed.
            await contexts.RequireCurrentAsync(context, cancellationToken);
            if (context.Grant.SeriesId != scope.SeriesId || scope.BookIds.Any(b => !context.BookIds.Contains(b))
                || scope.ChapterIds.Any(c => !context.ChapterIds.Contains(c)))
                throw new InvalidDataException("Tool scope exceeds the captured author context.");
            // Intersect limits the context to the granted books, chapters and passage ranges;
            // ReadAsync later takes its ranges from this narrowed context.
            context = context.Intersect(scope.BookIds, scope.ChapterIds,
                scope.PassageRanges.Select(r => new ContinuitySourceRange(r.ChapterId, r.Offset, r.Length)).ToArray());
        }
        else if (context is not null)
            throw new InvalidDataException("This library cannot enforce the captured context.");
        // Defaults to ten minutes; zero, negative or longer than thirty minutes is refused.
        var lifetime = scope.Lifetime ?? TimeSpan.FromMinutes(10);
        if (lifetime > TimeSpan.FromMinutes(30) || lifetime <= TimeSpan.Zero)
            throw new InvalidDataException("Invalid request lifetime.");
        // 32 random bytes give a 64-character uppercase hex token.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        // The scope is stored with fresh copies of its lists, so changes the caller makes to its
        // own collections after this call do not widen the grant.
        _grants[token] = new(scope with { BookIds = [.. scope.BookIds], ChapterIds = [.. scope.ChapterIds], Tools = [.. scope.Tools],
            PassageRanges = [.. scope.PassageRanges] }, scope.BookIds.ToFrozenSet(), chapters.ToFrozenDictionary(),
            scope.Tools.ToFrozenSet(StringComparer.Ordinal), _clock.GetUtcNow() + lifetime, context);
        return new(_pipeName, token, () => _grants.TryRemove(token, out _));
    }

    /// <summary>
    /// Succeeds only if this exact (offset, length) window was served under the token. Reads of (0,
    /// 12000) and (12000, 3000) do not satisfy a check for (0, 15000). RequireGrant also needs
    /// read_chapter_passage among the token's tools.
    /// </summary>
    public async Task RequirePassageReadAsync(string token, Guid chapterId, int offset, int length, CancellationToken ct = default)
    {
        await _calls.WaitAsync(ct);
        try
        {
            var grant = RequireGrant(token, "read_chapter_passage");
            if (!grant.Chapters.ContainsKey(chapterId))
                throw new InvalidDataException("Source outside the active request.");
            if (!grant.Reads.TryGetValue(chapterId, out var reads) || !reads.Contains((offset, length)))
                throw new InvalidDataException("The agent did not read the complete active passage. Retry is explicit.");
        }
        finally
        {
            _calls.Release();
        }
    }

    /// <summary>
    /// Revokes every token; a call already running fails at its post-dispatch RequireGrant and its
    /// result is dropped.
    /// </summary>
    public void InvalidateAll() => _grants.Clear();

    async Task ListenAsync()
    {
        try
        {
            // One server instance and current-user-only access mean a single client is served at a
            // time by this process.
            var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            try
            {
                while (!_stop.IsCancellationRequested)
                {
                    // Cancelling _stop makes this wait throw, which the outer catch treats as
                    // normal shutdown.
                    await pipe.WaitForConnectionAsync(_stop.Token);
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                    // Each connection gets 20 seconds for read, call and reply together; the timer
                    // is also cancelled when _stop is.
                    timeout.CancelAfter(TimeSpan.FromSeconds(20));
                    try
                    {
                        var request = await ContinuityWire.ReadAsync<ContinuityWireRequest>(pipe, timeout.Token);
                        ContinuityWireResponse response;
                        try
                        {
                            // A timeout or shutdown during the call surfaces as
                            // OperationCanceledException, skips the catch below and drops the
                            // connection without a reply.
                            var value = await CallAsync(request.Capability, request.Operation, request.Arguments, timeout.Token);
                            response = new(true, value, null);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            // The detailed reason goes only to subscribers; the client always
                            // receives the same generic refusal.
                            RequestRefused?.Invoke(ex.Message);
                            response = new(false, ContinuityWire.Element(null),
                                "Continuity request refused. Refresh source or request scope.");
                        }
                        await ContinuityWire.WriteAsync(pipe, response, timeout.Token);
                    }
                    catch (Exception ex) when (ex is IOException or OperationCanceledException or JsonException
                        or InvalidDataException)
                    {
                    }
                    finally
                    {
                        // Disconnecting after every request, including failed ones, readies the
                        // single instance for the next client.
                        pipe.Disconnect();
                    }
                }
            }
            finally
            {
                await pipe.DisposeAsync();
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Order matters: grant, context and budget checks come before any work, and both the context
    /// and the grant are checked again after the work. A revoked, expired or stale grant therefore
    /// yields no result even when it changed while the operation was awaiting.
    /// </summary>
    public async Task<JsonElement> CallAsync(string capability, string operation, JsonElement arguments, CancellationToken cancellationToken = default)
    {
        if (_stop.IsCancellationRequested)
            throw new InvalidDataException("Expired or unauthorised continuity capability.");
        await _calls.WaitAsync(cancellationToken);
        try
        {
            var grant = RequireGrant(capability, operation);
            await RequireContextAsync(grant, cancellationToken);
            // The counter rises before argument validation, so malformed and _catalogue calls also
            // spend the 256-call budget.
            if (++grant.Calls > 256)
                throw new InvalidDataException("This request reached its tool-call limit. Start a fresh explicit request.");
            // Arguments must be a JSON object whose raw text is at most 100000 characters.
            if (arguments.ValueKind != JsonValueKind.Object || arguments.GetRawText().Length > 100_000)
                throw new InvalidDataException("Invalid tool arguments.");
            // RequireGrant lets _catalogue through for any live grant; it returns descriptions of
            // the granted tools only, in ordinal order.
            if (operation == "_catalogue")
                return ContinuityWire.Element(grant.Tools.Order()
                    .Select(ContinuityToolCatalog.Describe).ToArray());
            // For read_chapter_passage offset and limit are character positions in the chapter
            // body (limit 1–12000, default 12000); for every other tool they are item positions
            // (limit 1–100, default 25).
            var offset = Number(arguments, "offset", 0);
            var limit = Number(arguments, "limit", operation == "read_chapter_passage" ? 12_000 : 25);
            if (offset < 0 || limit is < 1 || limit > (operation == "read_chapter_passage" ? 12_000 : 100))
                throw new InvalidDataException("Invalid pagination.");
            // list_lore, like get_lore, keeps every entry that is not a character.
            // search_continuity reprojects each hit through the context, and returns the
            // placeholder result unchanged when there is no context. Every name not matched above
            // goes to ProposeAsync, which refuses non-proposal tools.
            var result = operation switch
            {
                "list_books" => Page((await _library.ListBooksAsync(cancellationToken)).Where(x =>
                    grant.Books.Contains(x.Id) && (grant.Context is null || !IsNarrowed(grant)
                    || grant.Context.Grant.Sources.Any(s => s.BookId == x.Id))).Select(x =>
                    new { x.Id, x.SeriesId, Title = IsNarrowed(grant) ? "Book" : x.Title, x.SortOrder }), offset, limit),
                "list_chapters" => Page((await BookChaptersAsync(grant, Id(arguments, "bookId"), cancellationToken))
                    .Where(x => grant.Chapters.ContainsKey(x.Id) && AllowsChapter(grant, x.Id)).Select(x =>
                    new { x.Id, x.BookId, Title = IsNarrowed(grant) ? "Chapter" : x.Title, x.SortOrder }), offset, limit),
                "read_chapter_passage" => await ReadAsync(grant, arguments, offset, limit, cancellationToken),
                "list_characters" or "list_lore" => Page((await EntriesAsync(grant, cancellationToken))
                    .Where(x => operation == "list_characters" == (x.EntryType == "character")).Select(x =>
                    new { x.Id, x.EntryType, x.Title, x.Aliases, x.Revision,
                        Hash = IsReferenceProjection(grant) ? null : LocalContinuityRules.PortableHash(x) }), offset, limit),
                "get_character" or "get_lore" => Get(grant, await EntriesAsync(grant, cancellationToken), Id(arguments, "id"), operation),
                "get_reference_sources" => Page(contexts is not null && grant.Context is not null
                    ? await contexts.ReferenceSourcesAsync(grant.Context, cancellationToken)
                    : [], offset, limit),
                "search_continuity" => await SearchAsync(grant, arguments, cancellationToken) is var retrieved
                    && grant.Context is not null ? new
                {
                    retrieved.Mode,
                    retrieved.Status,
                    retrieved.Generation,
                    Hits = retrieved.Hits.Select(hit => new
                    {
                        hit.Id,
                        hit.Kind,
                        hit.ReferenceId,
                        hit.ClaimId,
                        Projection = ContinuityContextService.ModelProjection(grant.Context, hit.Projection),
                        hit.Score,
                        hit.Generation,
                    }),
                } : retrieved,
                "get_entity_evidence" => Page(grant.Context is null || contexts is null ? []
                    : (await contexts.EntityEvidenceAsync(grant.Context, Id(arguments, "id"), cancellationToken))
                    .Select(projection => ContinuityContextService.ModelProjection(grant.Context!, projection)), offset, limit),
                "list_continuity_findings" => Page(grant.Context is null || contexts is null
                    ? []
                    : await contexts.FindingsAsync(grant.Context, cancellationToken), offset, limit),
                "list_timeline_events" => Page((await EventsAsync(grant, cancellationToken)).Select(x =>
                    new { x.Id, x.Title, x.When, x.SortOrder, x.BookId, x.ChapterId, x.Revision,
                        Hash = LocalContinuityRules.PortableHash(x) }), offset, limit),
                "get_timeline_event" => (await EventsAsync(grant, cancellationToken)).SingleOrDefault(x => x.Id == Id(arguments, "id")) is { } timelineEvent
                    ? new
                    {
                        Entity = timelineEvent,
                        Hash = LocalContinuityRules.PortableHash(timelineEvent),
                    }
                    : throw new InvalidDataException("Unknown event."),
                "get_pulse" => await PulseAsync(grant, arguments, offset, limit, cancellationToken),
                "submit_review_chunk" or "submit_extraction_chunk" => await SubmitAnalysisAsync(capability, grant,
                    operation, arguments, cancellationToken),
                "submit_pulse_analysis_chunk" => await SubmitPulseAsync(capability, grant, arguments, cancellationToken),
                _ => await ProposeAsync(capability, grant, operation, arguments, cancellationToken),
            };
            // Reads and lookups above awaited library calls, so the context may have gone stale or
            // the token may have been revoked meanwhile. Submission handlers make their own grant
            // check before writing, since a write cannot be undone here.
            await RequireContextAsync(grant, cancellationToken);
            RequireGrant(capability, operation);
            var element = ContinuityWire.Element(result);
            // The serialised result is capped at 240000 UTF-8 bytes; larger results are refused
            // rather than truncated.
            if (Encoding.UTF8.GetByteCount(element.GetRawText()) > 240_000)
                throw new InvalidDataException("Tool result exceeds bounded context.");
            return element;
        }
        finally
        {
            _calls.Release();
        }
    }

    /// <summary>
    /// Valid only while the broker runs, the library identity is unchanged, the token exists, the
    /// expiry lies in the future and the tool was granted (or the call is _catalogue). Every
    /// failure gives the same message.
    /// </summary>
    Grant RequireGrant(string token, string operation)
        => !_stop.IsCancellationRequested && _library.Info.Id == _libraryId && _grants.TryGetValue(token, out var grant) && grant.Expires > _clock.GetUtcNow()
            && (operation == "_catalogue" || grant.Tools.Contains(operation))
            ? grant : throw new InvalidDataException("Expired or unauthorised continuity capability.");

    /// <summary>
    /// Taking limit + 1 items shows whether more exist without counting all of them. With 60 items,
    /// offset 25 and limit 25, 26 items come back and NextOffset is 50; with 40 items only 15 come
    /// back and NextOffset is null.
    /// </summary>
    static object Page<T>(IEnumerable<T> values, int offset, int limit)
    {var data = values.Skip(offset).Take(limit + 1).ToArray(); return new { Entities = data.Take(limit), NextOffset = data.Length > limit ? offset + limit : (int?)null };}

    static void RequireBook(Grant grant, Guid id)
    {if (!grant.Books.Contains(id)) throw new InvalidDataException("Book outside request scope.");}

    Task<IReadOnlyList<LocalChapterSummary>> BookChaptersAsync(Grant grant, Guid bookId, CancellationToken ct)
    {
        // A book outside the grant is refused before the library is asked for its chapters.
        RequireBook(grant, bookId);
        return _library.ListChaptersAsync(bookId, ct);
    }

    async Task<object> ReadAsync(Grant grant, JsonElement args, int offset, int limit, CancellationToken ct)
    {
        // ChapterAsync refuses the chapter if it is outside scope or its hash changed since the
        // grant opened.
        var chapter = await ChapterAsync(grant, Id(args, "chapterId"), ct);
        // An offset equal to the body length is allowed and yields an empty passage with no
        // NextOffset.
        if (offset > chapter.BodyMarkdown.Length)
            throw new InvalidDataException("Invalid passage offset.");
        var length = Math.Min(limit, chapter.BodyMarkdown.Length - offset);
        // Ranges come from the narrowed context when one exists, otherwise from the request's own
        // passage ranges; no ranges for this chapter means the whole chapter may be read.
        var ranges = grant.Context is { } context
            ? context.PassageRanges.Where(x => x.ChapterId == chapter.Id).ToArray()
            : grant.Scope.PassageRanges.Where(x => x.ChapterId == chapter.Id)
                .Select(x => new ContinuitySourceRange(x.ChapterId, x.Offset, x.Length)).ToArray();
        if (ranges.Length != 0)
        {
            // The offset must lie inside some range, with the end computed as long so Offset +
            // Length cannot overflow. For range (1000, 5000) and offset 3000, the length is cut to
            // 3000, ending at the range end.
            var range = ranges.FirstOrDefault(x => offset >= x.Offset && offset < (long)x.Offset + x.Length)
                ?? throw new InvalidDataException("Passage outside selected scope.");
            // NextOffset below is measured against the chapter end, not the range end, so it can
            // point past the selected range.
            length = Math.Min(length, range.Offset + range.Length - offset);
        }
        // The passage is recorded as read only after the knowledge check accepts it.
        await RequirePassageAsync(grant, chapter, offset, length, ct);
        if (!grant.Reads.TryGetValue(chapter.Id, out var reads))
            grant.Reads[chapter.Id] = reads = [];
        reads.Add((offset, length));
        // SourceHash lets the agent send back the hash that evidence, pulse and proposal
        // submissions later compare with the current chapter.
        return new
        {
            ChapterId = chapter.Id,
            chapter.BookId,
            Title = IsNarrowed(grant) ? "Author-selected draft" : chapter.Title,
            Standing = SourceInspection(grant) ? "Author draft inspection, not established world truth" : "Eligible current source",
            SourceHash = chapter.ContentHash,
            Offset = offset,
            Text = chapter.BodyMarkdown.Substring(offset, length),
            NextOffset = offset + length >= chapter.BodyMarkdown.Length ? null : (int?)(offset + length),
        };
    }

    /// <summary>
    /// get_character accepts only character entries and get_lore only non-character ones; the
    /// entries passed in are already limited to the grant's context when one exists.
    /// </summary>
    static object Get(Grant grant, IReadOnlyList<LocalBibleEntry> entries, Guid id, string operation)
    {
        var entry = entries.SingleOrDefault(x => x.Id == id);
        if (entry is null || operation == "get_character" != (entry.EntryType == "character"))
            throw new InvalidDataException("Unknown reference.");
        // Bodies above 32000 characters are refused as a whole instead of being cut.
        if (entry.BodyMarkdown.Length > 32_000)
            throw new InvalidDataException("Reference exceeds bounded tool context.");
        // Under a reference projection the entry is returned without its portable hash.
        if (IsReferenceProjection(grant))
            return new { Entity = entry, ReferenceProjection = true };
        return new { Entity = entry, Hash = LocalContinuityRules.PortableHash(entry) };
    }

    /// <summary>
    /// Returns the book's chosen pulse run restricted to granted chapters, or a null run when the
    /// run is missing, disallowed by the context, or built on a chapter order that no longer
    /// matches the book.
    /// </summary>
    async Task<object> PulseAsync(Grant grant, JsonElement args, int offset, int limit, CancellationToken ct)
    {
        var pulseBook = Id(args, "bookId");
        RequireBook(grant, pulseBook);
        if (IsNarrowed(grant))
            return new { Run = (object?)null };
        var retained = await _continuity.ListPulseRunsAsync(pulseBook, ct);
        // A string runId picks that retained run; otherwise the newest run by creation time is
        // used.
        var chosenRun = args.TryGetProperty("runId", out var selectedRun) && selectedRun.ValueKind == JsonValueKind.String
            ? retained.SingleOrDefault(x => x.Id == selectedRun.GetGuid())
            : retained.OrderByDescending(x => x.CreatedAt).FirstOrDefault();
        if (chosenRun is null || contexts is not null && grant.Context is not null
            && !await contexts.AllowsSummaryAsync(grant.Context, chosenRun.SourceHashes, ct))
            return new { Run = (object?)null };
        // The run's chapter order is taken from its saved source chunks in plan order and must
        // equal the book's current non-empty chapters sorted by SortOrder. Reordering, adding text
        // to an empty chapter or emptying one hides the run.
        if (chosenRun.Plan.Count > 0)
        {
            var savedSources = (await _continuity.ListContinuitySourceChunksAsync(chosenRun.SeriesId, chosenRun.Id, ct)).ToDictionary(c => c.Id);
            var savedOrder = chosenRun.Plan.Select(id => savedSources[id].ChapterId).Distinct();
            var currentOrder = (await _library.ListChaptersAsync(pulseBook, ct)).Where(c => c.WordCount > 0)
                .OrderBy(c => c.SortOrder).Select(c => c.Id);
            if (!savedOrder.SequenceEqual(currentOrder))
                return new { Run = (object?)null };
        }
        var decisions = await _continuity.ListPulseDecisionsAsync(pulseBook, ct);
        // Any decision history point whose hash equals the run's recorded hash for its chapter
        // counts as decided; this blanks the summary below.
        var decided = decisions.Any(d => d.History.Any(h =>
            chosenRun.SourceHashes.GetValueOrDefault(h.Point.ChapterId) == h.Point.SourceHash));
        // Author decisions are overlaid on the run's points, and a point is visible only if its
        // chapter is granted and its own hash, or the run's hash for that chapter, equals the
        // granted hash.
        var visible = LocalContinuityAnalysisRules.Overlay(chosenRun.Points, decisions).Where(x =>
            grant.Chapters.TryGetValue(x.ChapterId, out var hash)
            && (x.SourceHash ?? chosenRun.SourceHashes.GetValueOrDefault(x.ChapterId)) == hash).ToArray();
        // Paging uses the filtered list directly, so NextOffset is null once offset + page size
        // reaches the visible count.
        var page = visible.Skip(offset).Take(limit).ToArray();
        // The summary is empty when decided or when the run covers any chapter outside the grant,
        // and is otherwise cut to 4000 characters. Runs lists at most 25 retained runs regardless
        // of paging.
        return new
        {
            chosenRun.Id,
            chosenRun.BookId,
            chosenRun.State,
            Summary = decided || !chosenRun.SourceHashes.Keys.All(grant.Chapters.ContainsKey)
                ? "" : chosenRun.Summary[..Math.Min(chosenRun.Summary.Length, 4000)],
            chosenRun.Error,
            chosenRun.CreatedAt,
            chosenRun.Revision,
            ChapterCount = chosenRun.SourceHashes.Count,
            CompletedChapters = chosenRun.CompletedChapters.Count,
            CompletedChunks = chosenRun.CompletedChunks.Count,
            Points = page,
            SourceHashes = page.Select(x => x.ChapterId).Distinct().ToDictionary(x => x, x => grant.Chapters[x]),
            NextOffset = offset + page.Length >= visible.Length ? null : (int?)(offset + page.Length),
            Runs = retained.Take(25).Select(x => new { x.Id, x.State, x.CreatedAt }),
        };
    }

    async Task<LocalChapter> ChapterAsync(Grant grant, Guid id, CancellationToken ct)
    {
        if (!AllowsChapter(grant, id) || !grant.Chapters.TryGetValue(id, out var expected)) throw new InvalidDataException("Chapter outside request scope.");
        var chapter = await _library.ReadChapterAsync(id, ct);
        // The chapter must still belong to a granted book in the granted series and carry exactly
        // the hash captured at open, so any edit after OpenSessionAsync makes the chapter unusable
        // under this token.
        if (!grant.Books.Contains(chapter.BookId) || chapter.SeriesId != grant.Scope.SeriesId || chapter.ContentHash != expected)
            throw new InvalidDataException("Source changed. Start a fresh request.");
        return chapter;
    }

    /// <summary>
    /// With a context, entries come from the context service; otherwise the whole series' bible
    /// entries are used.
    /// </summary>
    Task<IReadOnlyList<LocalBibleEntry>> EntriesAsync(Grant grant, CancellationToken ct)
        => contexts is null || grant.Context is null
            ? _library.ListBibleEntriesAsync(grant.Scope.SeriesId, ct)
            : contexts.ReferencesAsync(grant.Context, ct);

    async Task<IEnumerable<LocalTimelineEvent>> EventsAsync(Grant grant, CancellationToken ct)
    {
        var events = contexts is null || grant.Context is null
            ? await _continuity.ListTimelineEventsAsync(grant.Scope.SeriesId, ct)
            : await contexts.EventsAsync(grant.Context, ct);
        // Events with no book or chapter link pass; linked ones need a granted book and an allowed
        // chapter.
        return events.Where(x => (!x.BookId.HasValue || grant.Books.Contains(x.BookId.Value))
                                 && (!x.ChapterId.HasValue || AllowsChapter(grant, x.ChapterId.Value)));
    }

    /// <summary>
    /// Returns the evidence chapter of a proposal, or null for a proposal without manuscript
    /// evidence.
    /// </summary>
    async Task<LocalChapter?> EvidenceAsync(Grant grant, JsonElement args, CancellationToken ct)
    {
        // With no chapterId, the proposal counts as planning: refused when the scope requires
        // manuscript evidence, and refused when it carries a quote or source hash.
        if (!args.TryGetProperty("chapterId", out var value) || value.ValueKind == JsonValueKind.Null)
        {
            if (grant.Scope.RequireManuscriptEvidence)
                throw new InvalidDataException("This extraction requires manuscript source evidence.");
            if (Text(args, "quote", "").Length != 0 || Text(args, "sourceHash", "").Length != 0)
                throw new InvalidDataException("Planning cannot invent manuscript evidence.");
            return null;
        }
        var chapter = await ChapterAsync(grant, value.GetGuid(), ct);
        var quote = Text(args, "quote");
        // The quote (1–4000 characters) must sit wholly inside one recorded read window. After
        // reads (0, 500) and (500, 500), a quote spanning position 500 fails even though both
        // halves were read.
        if (quote.Length is < 1 or > 4000 || Text(args, "sourceHash") != chapter.ContentHash || !grant.Reads.TryGetValue(chapter.Id, out var reads)
            || !reads.Any(r => chapter.BodyMarkdown.AsSpan(r.Offset, r.Length).Contains(quote, StringComparison.Ordinal)))
            throw new InvalidDataException("Evidence must quote a passage read in this request.");
        return chapter;
    }

    async Task<object> ProposeAsync(string token, Grant grant, string operation, JsonElement args, CancellationToken ct)
    {
        // Every non-proposal tool falls through to here from CallAsync and is refused.
        if (!ContinuityToolCatalog.ProposalTools.Contains(operation))
            throw new InvalidDataException("Unknown proposal operation.");
        var key = Text(args, "callKey");
        if (key.Length is < 1 or > 100)
            throw new InvalidDataException("Invalid call key.");
        var title = Text(args, "title");
        var body = Text(args, "body", "");
        var aliases = Text(args, "aliases", "");
        var chapter = await EvidenceAsync(grant, args, ct);
        // The kind comes from the tool name for character, timeline and reference-source tools,
        // and from the kind argument otherwise; lore tools may only produce lore or place
        // proposals.
        var kind = operation.Contains("character") ? "character" : operation.Contains("timeline_event")
            ? "timeline-event" : operation == "propose_reference_source" ? "reference-source"
            : Text(args, "kind");
        if (operation.StartsWith("propose_lore", StringComparison.Ordinal) && kind is not ("place" or "lore"))
            throw new InvalidDataException("Lore tools only propose lore or places.");
        if (kind is not ("character" or "place" or "lore" or "timeline-event" or "reference-source"))
            throw new InvalidDataException("Invalid proposal kind.");
        // The same request id, tool and call key always give the same proposal id, so a retried
        // call finds the proposal it already staged.
        var proposalId = StableId(grant.Scope.RequestId + ":" + operation + ":" + key);
        var existing = (await _continuity.ListContinuityProposalsAsync(grant.Scope.SeriesId, ct)).SingleOrDefault(x => x.Id == proposalId);
        // The kind pattern applies to kind alone, so this early retry check covers only character,
        // place and lore proposals; the others are checked after their body is rebuilt.
        if (existing is not null && kind is "character" or "place" or "lore")
        {
            // A retry is accepted only when kind, target (for updates), title, body, aliases,
            // quote and source hash all match, and it returns the stored state instead of staging
            // again.
            if (existing.Kind == kind
                && (!operation.EndsWith("_update", StringComparison.Ordinal)
                    || (existing.TargetId == Id(args, "targetId") && existing.TargetHash == Text(args, "targetHash")))
                && existing.Title == title && existing.Body == body && existing.Aliases == aliases
                && existing.Quote == Text(args, "quote", "") && existing.SourceHash == chapter?.ContentHash)
                return new { ProposalId = existing.Id, existing.State, Message = existing.State == "pending" ? "Pending author approval" : "Proposal already reviewed" };
            throw new InvalidDataException("A retry key cannot change its proposal content.");
        }
        Guid? targetId = null; string? targetHash = null; Guid? proposalBook = chapter?.BookId; string targetSnapshot = "";
        IReadOnlyList<LocalBibleEntry> entries = await EntriesAsync(grant, ct);
        // Updates must name a target whose current portable hash equals the one the agent saw; the
        // target is looked up only in scoped entries or events, and its JSON snapshot is saved
        // with the proposal.
        if (operation.EndsWith("_update", StringComparison.Ordinal))
        {
            targetId = Id(args, "targetId"); targetHash = Text(args, "targetHash");
            var actualHash = kind == "timeline-event"
                ? (await EventsAsync(grant, ct)).Where(x => x.Id == targetId).Select(LocalContinuityRules.PortableHash).SingleOrDefault()
                : entries.Where(x => x.Id == targetId && x.EntryType == kind).Select(LocalContinuityRules.PortableHash).SingleOrDefault();
            if (actualHash is null || actualHash != targetHash)
                throw new InvalidDataException("Target changed or outside request series.");
            targetSnapshot = kind == "timeline-event"
                ? JsonSerializer.Serialize((await EventsAsync(grant, ct)).Single(x => x.Id == targetId))
                : JsonSerializer.Serialize(entries.Single(x => x.Id == targetId));
        }
        else if (kind is "character" or "place" or "lore")
        {
            // A new character, place or lore entry whose name or aliases overlap exactly one
            // existing entry of that kind is turned into a targeted proposal for that entry; two
            // or more overlaps are refused.
            var matches = entries.Where(e => e.EntryType == kind && LocalAgentRules.NamesOverlap(title, aliases, e)).ToArray();
            if (matches.Length > 1)
                throw new InvalidDataException("Several references use this name or alias. Ask the author which reference to update.");
            if (matches.Length == 1)
            {
                targetId = matches[0].Id;
                targetHash = LocalContinuityRules.PortableHash(matches[0]);
                targetSnapshot = JsonSerializer.Serialize(matches[0]);
            }
        }
        // Timeline proposals require a timelineEvent object; each field it leaves out falls back
        // to the targeted event's value.
        if (kind == "timeline-event")
        {
            var incoming = args.GetProperty("timelineEvent");
            var existingEvent = targetId is null ? null : JsonSerializer.Deserialize<LocalTimelineEvent>(targetSnapshot);
            var when = Text(incoming, "when", existingEvent?.When ?? "");
            // A when label given explicitly alongside chapter evidence must appear verbatim in the
            // quote.
            if (chapter is not null && incoming.TryGetProperty("when", out _) && when.Length > 0
                && !Text(args, "quote").Contains(when, StringComparison.Ordinal))
                throw new InvalidDataException("When label must occur in source evidence.");
            var characterIds = incoming.TryGetProperty("characterIds", out _) ? Ids(incoming, "characterIds")
                : existingEvent?.CharacterIds ?? [];
            var loreIds = incoming.TryGetProperty("loreIds", out _) ? Ids(incoming, "loreIds") : existingEvent?.LoreIds ?? [];
            // Every linked id must be a scoped entry of the matching type: character ids must be
            // characters, and lore ids must be lore or places.
            if (characterIds.Any(id => !entries.Any(e => e.Id == id && e.EntryType == "character")) ||
                loreIds.Any(id => !entries.Any(e => e.Id == id && e.EntryType is "lore" or "place")))
                throw new InvalidDataException("Unknown linked reference.");
            var existingEvents = await _continuity.ListTimelineEventsAsync(grant.Scope.SeriesId, ct);
            // An updated event keeps its sort order; a new one goes after the series' highest.
            // With existing orders 0, 3 and 7 the new event gets 8, and it gets 0 in an empty
            // series.
            var end = existingEvent?.SortOrder
                ?? (existingEvents.Count == 0 ? 0 : existingEvents.Max(x => x.SortOrder) + 1);
            var proposedEvent = new LocalTimelineEvent(targetId ?? proposalId, grant.Scope.SeriesId, title, when,
                Text(incoming, "notes", existingEvent?.Notes ?? ""), end,
                existingEvent is not null ? existingEvent.BookId : chapter?.BookId,
                existingEvent is not null ? existingEvent.ChapterId : chapter?.Id, characterIds, loreIds, 0);
            // For timeline proposals the body argument is replaced by the serialised event.
            body = JsonSerializer.Serialize(proposedEvent);
        }
        else if (kind == "reference-source")
        {
            // Reference-source proposals link a scoped entry to a granted book; when chapter
            // evidence is given, it must come from that same book.
            var source = args.GetProperty("referenceSource");
            var entryId = Id(source, "entryId");
            var bookId = Id(source, "bookId");
            RequireBook(grant, bookId);
            if (!entries.Any(x => x.Id == entryId) || chapter is not null && chapter.BookId != bookId)
                throw new InvalidDataException("Source association outside scope.");
            proposalBook = bookId; targetId = entryId;
            targetHash = LocalContinuityRules.PortableHash(entries.Single(x => x.Id == entryId));
            targetSnapshot = JsonSerializer.Serialize(entries.Single(x => x.Id == entryId));
            body = JsonSerializer.Serialize(new LocalReferenceSource(proposalId, grant.Scope.SeriesId, entryId,
                bookId, chapter?.Id, Text(source, "note", ""), Text(args, "quote", ""), chapter?.ContentHash, 0));
        }
        // SourceOffset is the quote's position in the chapter, taken from the first read window
        // that contains it. EvidenceAsync already found such a window, so First cannot fail.
        // Window (2000, 1000) with the quote 150 characters in gives 2150.
        var proposal = new LocalContinuityProposal(proposalId, grant.Scope.SeriesId, proposalBook, chapter?.Id,
            kind, title, body, aliases, Text(args, "quote", ""), chapter?.ContentHash, targetId, targetHash, "pending",
            null, grant.Scope.RequestId + ":" + operation + ":" + key, _clock.GetUtcNow(), 0)
        { SourceOffset = chapter is null ? null : grant.Reads[chapter.Id].Where(r =>
          chapter.BodyMarkdown.AsSpan(r.Offset, r.Length).Contains(Text(args, "quote", ""), StringComparison.Ordinal))
            .Select(r => r.Offset + chapter.BodyMarkdown[r.Offset..(r.Offset + r.Length)]
                .IndexOf(Text(args, "quote", ""), StringComparison.Ordinal)).First(),
            SourceChunkId = grant.Scope.SourceChunkId, RequestText = grant.Scope.AuthorRequest,
            TargetSnapshot = targetSnapshot }; LocalContinuityRules.Validate(proposal);
        // This second lookup covers retries of timeline and reference-source proposals, comparing
        // the rebuilt fields of the final proposal.
        var duplicate = (await _continuity.ListContinuityProposalsAsync(grant.Scope.SeriesId, ct)).SingleOrDefault(x => x.Id == proposalId);
        if (duplicate is not null)
        {
            if (duplicate.Title != proposal.Title || duplicate.Body != proposal.Body
                || duplicate.Quote != proposal.Quote || duplicate.TargetHash != proposal.TargetHash
                || duplicate.SourceHash != proposal.SourceHash || duplicate.Aliases != proposal.Aliases)
                throw new InvalidDataException("A retry key cannot change its proposal content.");
            return new { ProposalId = duplicate.Id, duplicate.State, Message = duplicate.State == "pending" ? "Pending author approval" : "Proposal already reviewed" };
        }
        // Checked again immediately before the write, so a token revoked or expired during the
        // earlier awaits stages nothing.
        RequireGrant(token, operation);
        var staged = await _continuity.StageContinuityProposalAsync(proposal, ct);
        return new { ProposalId = staged.Id, staged.State, Message = staged.State == "pending" ? "Pending author approval" : "Proposal already reviewed" };
    }

    async Task<object> SubmitPulseAsync(string token, Grant grant, JsonElement args, CancellationToken ct)
    {
        var chapter = await ChapterAsync(grant, Id(args, "chapterId"), ct);
        // The agent must echo the chapter's current hash, and the grant must belong to a pulse
        // run.
        if (Text(args, "sourceHash") != chapter.ContentHash || grant.Scope.PulseRunId is null)
            throw new InvalidDataException("Stale pulse source.");
        // Missing offsets default to -1, which never matches a recorded read because ReadAsync
        // never records a negative offset.
        var offset = Number(args, "passageOffset", -1);
        var length = Number(args, "passageLength", -1);
        if (!grant.Reads.TryGetValue(chapter.Id, out var reads) || !reads.Contains((offset, length)))
            throw new InvalidDataException("Pulse passage was not read.");
        var runs = await _continuity.ListPulseRunsAsync(chapter.BookId, ct);
        var run = runs.Single(x => x.Id == grant.Scope.PulseRunId);
        // The run must still be running and still record this chapter with the same hash.
        if (run.State != "running" || !run.SourceHashes.TryGetValue(chapter.Id, out var expected) || expected != chapter.ContentHash)
            throw new InvalidDataException("Pulse run ended or source changed.");
        var key = Text(args, "chunkKey");
        // When the grant names a chunk key, output under any other key is refused.
        if (grant.Scope.PulseChunkKey is { } allowedKey && key != allowedKey)
            throw new InvalidDataException("Pulse output must use the current app-owned chunk.");
        var points = ContinuityAnalysisRules.ValidatePoints(chapter, offset, length,
            JsonSerializer.Deserialize<ContinuityPulseEvidence[]>(args.GetProperty("points"), ContinuityWire.Json) ?? [],
            run.Id, key);
        var summary = Text(args, "summary", "");
        if (summary.Length > 4000)
            throw new InvalidDataException("Pulse summary is too large.");
        RequireGrant(token, "submit_pulse_analysis_chunk");
        // A grant tied to a saved source chunk completes that chunk instead of merging points into
        // the run.
        if (grant.Scope.SourceChunkId is { } sourceChunkId)
        {
            await _continuity.CompleteContinuitySourceChunkAsync(run.SeriesId, run.Id, sourceChunkId, summary, points, [], ct);
            return new { RunId = run.Id, State = "running", PointCount = points.Count };
        }
        // Points are merged by id into the run's existing points: an identical resubmission is
        // accepted, a changed point with an existing id is refused, and new ids are added. The
        // summary is replaced on every save.
        var byId = run.Points.ToDictionary(x => x.Id);
        foreach (var point in points)
        {
            if (byId.TryGetValue(point.Id, out var current) && current != point)
                throw new InvalidDataException("A retry cannot change an existing point.");
            byId[point.Id] = point;
        }
        var saved = await _continuity.SavePulseRunAsync(run with { Points = [.. byId.Values], Summary = summary }, ct);
        return new { RunId = saved.Id, State = "running", PointCount = points.Count };
    }

    async Task<object> SubmitAnalysisAsync(string token, Grant grant, string operation, JsonElement args, CancellationToken ct)
    {
        // Output must name exactly the run and chunk the grant was issued for.
        if (_library is not ILocalBookAnalysisLibrary analysis || grant.Scope.AnalysisRunId is not { } runId
            || grant.Scope.AnalysisChunkId is not { } chunkId || Id(args, "runId") != runId || Id(args, "chunkId") != chunkId)
            throw new InvalidDataException("Output outside the active app-owned checkpoint.");
        var run = (await analysis.ListBookAnalysisRunsAsync(grant.Scope.BookIds.Single(), ct)).Single(r => r.Id == runId);
        if (run.State != "running" || (operation == "submit_review_chunk") != (run.Kind == "review"))
            throw new InvalidDataException("Analysis ended or wrong output type.");
        var chunks = (await analysis.ListBookAnalysisChunksAsync(runId, ct)).ToDictionary(c => c.Id);
        var chunk = chunks[chunkId];
        // Each chapter behind the chunk is read again through ChapterAsync, so an edit to any of
        // them refuses the output.
        foreach (var source in BookAnalysisService.SourceChunks(chunk.Plan, chunks))
            await ChapterAsync(grant, source.Plan.ChapterId!.Value, ct);
        if (chunk.Plan.Phase == "source" && (!grant.Reads.TryGetValue(chunk.Plan.ChapterId!.Value, out var reads)
            || !reads.Contains((chunk.Plan.Offset, chunk.Plan.Length))))
            throw new InvalidDataException("The active source chunk has not been read.");
        // A synthesis chunk may complete only after every input chunk is complete.
        if (chunk.Plan.Inputs.Any(id => chunks[id].State != "complete"))
            throw new InvalidDataException("Synthesis inputs are incomplete.");
        var output = JsonSerializer.Deserialize<BookAnalysisOutput>(args.GetProperty("output"), ContinuityWire.Json)
            ?? throw new InvalidDataException("Missing analysis output.");
        // Bounds on the output: non-null lists without null items, a summary of 1–2000 characters,
        // at most 24 findings and 24 extracted items, character runs extracting only characters,
        // and lore runs only lore, places or events.
        if (output.Findings is null || output.Extracted is null
            || output.Findings.Any(f => f is null || f.Evidence is null || f.Evidence.Any(e => e is null))
            || output.Extracted.Any(e => e is null || e.Evidence is null || e.Evidence.Any(a => a is null))
            || output.Summary is null || output.Summary.Length is < 1 or > 2000 || output.Findings.Count > 24
            || output.Extracted.Count > 24 || run.Kind == "characters" && output.Extracted.Any(e => e.Kind != "character")
            || run.Kind == "lore" && output.Extracted.Any(e => e.Kind is not ("lore" or "place" or "event")))
            throw new InvalidDataException("Invalid bounded analysis output.");
        // Entity ids are checked against the full series bible, not the context-filtered entries.
        var acceptedEntries = await _library.ListBibleEntriesAsync(run.SeriesId, ct);
        if (output.Findings.Any(f => f.EntityIds is null || f.EntityIds.Any(id =>
                !acceptedEntries.Any(e => e.Id == id))))
            throw new InvalidDataException("Affected references must belong to the active series.");
        // Finding ids hash the book id with the finding's content and evidence, with entity ids
        // sorted so their order does not change the id. Recommendation and edit are left out of
        // the hash.
        var findings = output.Findings.Select(f => new LocalReviewFinding(StableId(run.BookId + ":finding:" + JsonSerializer.Serialize(new
        {
            f.Category, f.Title, f.Explanation,
            EntityIds = f.EntityIds.Order(), Evidence = f.Evidence.Select(e => new { e.ChapterId, e.SourceHash, e.Offset, e.Quote }),
        })), f.Category, f.Title, f.Explanation, f.Evidence) { EntityIds = f.EntityIds!,
            Recommendation = f.Recommendation, Edit = f.Edit }).ToArray();
        // Findings that share an id but differ in recommendation or edit are refused instead of
        // one being dropped silently.
        if (findings.GroupBy(f => f.Id).Any(group => group.Select(f => JsonSerializer.Serialize(f)).Distinct().Count() > 1))
            throw new InvalidDataException("Duplicate findings cannot carry different recommendations or edits.");
        var extracted = output.Extracted.Select(e => new LocalExtractedEvidence(StableId(run.BookId + ":extracted:" + JsonSerializer.Serialize(new
        {
            e.Kind, e.Name, e.Aliases, e.Claim, e.EpistemicStatus,
            Evidence = e.Evidence.Select(a => new { a.ChapterId, a.SourceHash, a.Offset, a.Quote }),
        })), e.Kind, e.Name, e.Aliases, e.Claim, e.EpistemicStatus, e.Evidence)).ToArray();
        // DistinctBy keeps the first finding or extracted item for each id.
        var completed = chunk with { State = "complete", Summary = output.Summary,
            Findings = findings.DistinctBy(f => f.Id).ToArray(), Extracted = extracted.DistinctBy(e => e.Id).ToArray(), Error = "" };
        // Submitting again for a complete chunk is accepted only when the rebuilt chunk serialises
        // identically, and then nothing is written.
        if (chunk.State == "complete")
        {
            if (JsonSerializer.Serialize(completed) != JsonSerializer.Serialize(chunk))
                throw new InvalidDataException("A retry cannot change completed analysis output.");
            return new { ChunkId = chunk.Id, chunk.State };
        }
        RequireGrant(token, operation);
        var saved = await analysis.SaveBookAnalysisChunkAsync(completed, ct);
        return new { ChunkId = saved.Id, saved.State, ReviewIds = saved.Findings.Select(f => f.Id), ExtractedIds = saved.Extracted.Select(e => e.Id) };
    }

    /// <summary>
    /// Takes the first 16 bytes of the SHA-256 of the key's UTF-8 bytes as a Guid, so the same key
    /// always yields the same id.
    /// </summary>
    internal static Guid StableId(string key) => new(SHA256.HashData(Encoding.UTF8.GetBytes(key)).AsSpan(..16));
    /// <summary>
    /// Only string values count; a missing or non-string value gives the fallback, and with no
    /// fallback it throws.
    /// </summary>
    internal static string Text(JsonElement args, string key, string? fallback = null)
        => args.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : fallback
           ?? throw new InvalidDataException("Missing text argument: " + key);
    /// <summary>
    /// Parses the text argument and also refuses the empty Guid.
    /// </summary>
    static Guid Id(JsonElement args, string key)
        => !Guid.TryParse(Text(args, key), out var value) || value == Guid.Empty ? throw new InvalidDataException("Invalid identity.") : value;
    /// <summary>
    /// An absent property gives an empty array; otherwise it must be an array of at most 100
    /// non-empty Guid strings, returned with duplicates removed.
    /// </summary>
    static Guid[] Ids(JsonElement args, string key)
    {
        if (!args.TryGetProperty(key, out var value)) return [];
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > 100)
            throw new InvalidDataException("Invalid reference links.");
        return value.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String && Guid.TryParse(x.GetString(), out var id)
            && id != Guid.Empty ? id : throw new InvalidDataException("Invalid reference identity.")).Distinct().ToArray();
    }
    /// <summary>
    /// Uses the value only when it is a number that fits in Int32; otherwise the fallback applies.
    /// </summary>
    static int Number(JsonElement args, string key, int fallback)
        => args.TryGetProperty(key, out var v) && v.TryGetInt32(out var value) ? value : fallback;

    public async ValueTask DisposeAsync()
    {
        // Clearing grants and cancelling _stop first makes later calls fail, before waiting for
        // the listener to finish.
        InvalidateAll(); _stop.Cancel();
        // Taking the semaphore waits for any call still running before the owned services are
        // disposed.
        try { await _listener; await _calls.WaitAsync(); }
        finally { _calls.Release(); if (ownedSearch is not null) await ownedSearch.DisposeAsync();
            ownedEmbedding?.Dispose(); _stop.Dispose();
            // The socket directory exists only off Windows and is removed with its contents.
            if (_pipeDirectory is not null) Directory.Delete(_pipeDirectory, true); }
    }
}
