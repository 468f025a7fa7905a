/*
 * Routes one writing request to one of three paths: the ordinary single-turn runner, a scoped
 * series or book run, or a chapter-bound continuity run that may return a replacement or a
 * continuation. Before routing, a scoped request is rewritten by ContinuityContextService when the
 * library supports both knowledge and book analysis; otherwise any context scope is refused. Broad
 * scopes are checked against the library's books and chapters and against captured content hashes
 * before any tool session opens. Each continuity run opens a limited session on a
 * ContinuityToolBroker, disposes it when the caller cancels, and parses the model's JSON reply,
 * keeping the raw text when parsing fails.
 */
using System.Linq;
using Belretor.AgentTools;
using Belretor.Core.Library;
using Belretor.Desktop.Continuity;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Agents;

/// <summary>
/// Routes writing tasks. A request with its own response instructions, or whose
/// text no longer matches the saved chapter, keeps its ordinary one-turn contract.
/// Other requests may use the selected library's continuity tools and must return
/// the same ownership-checked edit.
/// </summary>
public sealed class ContinuityWritingRunService(
    ILocalLibrary library,
    ILocalContinuityLibrary continuity,
    IContinuityAgentRunService? runner = null) : IStreamingAgentRunService
{
    private readonly ILocalLibrary _library = library;
    private readonly ILocalContinuityLibrary _continuity = continuity;
    /// <summary>
    /// Defaults to ContinuityAgentRunService when none is injected; its Available check decides
    /// whether any continuity path can run for a harness.
    /// </summary>
    private readonly IContinuityAgentRunService _runner =
        runner ?? new ContinuityAgentRunService();

    /// <summary>
    /// The exact single-turn runner this worker preserves for ordinary writing.
    /// </summary>
    public IAgentRunService OrdinaryRunner { get; init; } = new AgentRunService();

    /// <summary>Searches only the app-owned library whose context is validated for this run.</summary>
    public required ContinuitySearchService Search { get; init; }

    /// <summary>Dedicated full-book analysis runner; falls back to the built-in analysis service when not supplied.</summary>
    public Func<AgentWritingRequest, AgentHarness, string, string, Task<Belretor.Core.Library.LocalBookAnalysisRun>>? AnalysisRequested { get; init; }

    /// <summary>Links a newly created review run to its local conversation.</summary>
    public Func<Guid, Belretor.Core.Library.LocalAgentReportLink, Task>? ReportResultRequested { get; set; }

    /// <inheritdoc />
    public Task<AgentReply> RunAsync(
        AgentHarness harness,
        string executablePath,
        AgentWritingRequest request,
        CancellationToken cancellationToken) =>
        this.RunAsync(harness, executablePath, request, null, cancellationToken);

    /// <inheritdoc />
    public async Task<AgentReply> RunAsync(
        AgentHarness harness,
        string executablePath,
        AgentWritingRequest request,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Preparation needs both library capabilities and a Scope. In every other case a request
        // that still carries a ContextScope is rejected rather than run without enforcement.
        if (_library is ILocalKnowledgeLibrary && _library is ILocalBookAnalysisLibrary && request.Scope is not null)
        {
            // The prepared request replaces the original, so every later check and prompt reads
            // the prepared values.
            request = await new ContinuityContextService(_library, Search)
                .PrepareAsync(request, null, null, cancellationToken).ConfigureAwait(false);
        }
        else if (request.ContextScope is not null)
            throw new InvalidDataException("This library cannot enforce the selected context.");
        // Requests with caller-supplied response instructions, or harnesses the continuity runner
        // cannot drive, go through OrdinaryAsync, which still runs ValidateContext.
        if (!_runner.Available(harness) || request.ResponseInstructions is not null)
            return await OrdinaryAsync(harness, executablePath, request, progress, cancellationToken)
                .ConfigureAwait(false);
        var continuityPrompt = request.ContinuityPrompt();
        // Only series scope gets this rule, which steers full-book review or extraction toward
        // Book scope.
        if (request.Scope is { Kind: "series" })
            continuityPrompt += """

APP SCOPE RULE: Full-book review/extraction requires explicit Book scope. If the author asks for that work here or the chosen book is ambiguous, ask a focused question to choose Book scope. Do not simulate a completed durable job through ordinary discussion.

""";

        if (request.Scope is { Kind: "series" or "book" } broad)
        {
            broad.Validate(null);
            // A scope from another library is refused before any book or chapter is listed.
            if (broad.LibraryId != _library.Info.Id)
                throw new InvalidDataException("This scope belongs to another library.");
            var books = await _library.ListBooksAsync(cancellationToken).ConfigureAwait(false);
            // Books in the scope's series, narrowed to one book when BookId is set. For example,
            // with books A and B and BookId B, the set is {B}, so AllowedBookIds [A] throws.
            var allowedBooks = books.Where(b => b.SeriesId == broad.SeriesId
                && (broad.BookId is null || b.Id == broad.BookId)).Select(b => b.Id).ToHashSet();
            if (request.AllowedBookIds.Any(b => !allowedBooks.Contains(b)))
                throw new InvalidDataException("The requested books are outside this scope.");
            // Chapters come only from the requested books, so an allowed chapter id must belong to
            // one of them.
            var allowedChapters = new HashSet<Guid>();
            foreach (var bookId in request.AllowedBookIds)
            {
                foreach (var chapter in await _library.ListChaptersAsync(bookId, cancellationToken).ConfigureAwait(false))
                    allowedChapters.Add(chapter.Id);
            }
            if (request.AllowedChapterIds.Any(c => !allowedChapters.Contains(c)))
                throw new InvalidDataException("The requested chapters are outside this scope.");
            // One broker serves both the intent session and the discussion session and is disposed
            // asynchronously when the scope block ends.
            await using var scopedBroker = new ContinuityToolBroker(_library, _continuity, null, Search);
            // Hash keys must match the distinct allowed chapters as sets. Allowed [c1, c1, c2]
            // with hashes for c1 and c2 passes; a missing or extra hash throws.
            if (!request.SourceHashes.Keys.Order().SequenceEqual(request.AllowedChapterIds.Distinct().Order()))
                throw new InvalidDataException("Captured source identities differ from the allowed chapter list.");
            if (request.BookEdit)
                throw new InvalidDataException("A book edit is previewed one chapter at a time.");
            // Each chapter is reread and compared with its captured hash, so an edit made after
            // preparation aborts the run.
            foreach (var (sourceChapterId, sourceHash) in request.SourceHashes)
            {
                var source = await _library.ReadChapterAsync(sourceChapterId, cancellationToken).ConfigureAwait(false);
                if (source.ContentHash != sourceHash)
                    throw new InvalidDataException("The chapter changed after the request was prepared.");
            }
            // Book analysis is considered only for Book scope without a POV lens or cutoff book;
            // other broad requests fall through to discussion.
            if (broad.Kind == "book" && _library is ILocalBookAnalysisLibrary analysis
                && request.ContextScope?.Grant.Lens.HasPov != true
                && request.ContextScope?.Grant.Lens.CutoffBookId is null)
            {
                // The scan stops at the first chapter with non-blank text; when every chapter is
                // blank, the run returns without calling the agent.
                var hasText = false;
                foreach (var allowedChapterId in request.AllowedChapterIds)
                {
                    var saved = await _library.ReadChapterAsync(allowedChapterId, cancellationToken).ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(saved.BodyMarkdown))
                    {
                        hasText = true;
                        break;
                    }
                }
                if (!hasText)
                    return new AgentReply(L10n.T("This book has no saved manuscript text. No agent call was made. Choose Series scope for planning before chapters exist."));
                // The intent session exposes only list_books and no chapters. The ":intent" suffix
                // keeps its request id separate from the later discussion session.
                using var intentSession = await scopedBroker
                    .OpenSessionAsync(new ContinuityRequestScope(broad.SeriesId, request.AllowedBookIds,
                        Array.Empty<Guid>(), ["list_books"], request.RequestId + ":intent", request.Question), cancellationToken)
                    .ConfigureAwait(false);
                // Cancelling disposes the session so in-flight tool calls end; the registration is
                // released before the session when the block exits.
                using var intentRegistration = cancellationToken.Register(intentSession.Dispose);
                var intent = await BookAnalysisIntent.ClassifyAsync(request, harness, executablePath, intentSession, _runner, cancellationToken).ConfigureAwait(false);
                // "clarify" returns a fixed prompt, "discussion" falls through to the discussion
                // session, and any other kind is passed on as the analysis job kind.
                if (intent.Kind == "clarify")
                    return new AgentReply(L10n.T("Please choose Review this book, Extract characters or Build the lore, or clarify the book analysis you want."));
                if (intent.Kind != "discussion")
                {
                    var service = new BookAnalysisService(_library, analysis)
                    {
                        RunCreated = async run =>
                        {
                            // Only review runs are linked, and only when a handler is set;
                            // RequestId must parse as a Guid or Guid.Parse throws.
                            if (run.Kind == "review" && ReportResultRequested is not null)
                                await ReportResultRequested(Guid.Parse(request.RequestId),
                                    new("review", run.BookId, run.Id)).ConfigureAwait(false);
                        },
                    };
                    // A supplied AnalysisRequested delegate replaces the built-in service; the
                    // built-in path relies on the scope's BookId being present.
                    var jobRun = AnalysisRequested is not null
                        ? await AnalysisRequested(request, harness, executablePath, intent.Kind).ConfigureAwait(false)
                        : await service.RunAsync(broad.BookId!.Value, intent.Kind,
                            new BookAnalysisAgentAdapter(harness, executablePath, _runner), null, null, cancellationToken,
                            request.Question, request.ModelId ?? "Provider default", request.WritingPreferences,
                            request.SourceHashes, Guid.Parse(request.RequestId),
                            request.SeriesGuidance);
                    // The reply names the localized run state and appends the run's error only
                    // when it is non-empty.
                    return new AgentReply(L10n.F("Book analysis: {0}. Open Review for coverage, findings, evidence and history.", L10n.T(jobRun.State)) +
                        (jobRun.Error.Length > 0 ? " " + jobRun.Error : ""));
                }
            }
            // get_pulse is removed from the read tools, and proposal tools are added.
            string[] allReadTools = [.. ContinuityToolCatalog.ReadTools.Where(x => x != "get_pulse")];
            var discussionTools = allReadTools.Concat(ContinuityToolCatalog.ProposalTools).ToArray();
            // The session covers the requested books and chapters, carries the context scope, and
            // expects the captured hashes.
            using var discussionSession = await scopedBroker.OpenSessionAsync(
                new ContinuityRequestScope(broad.SeriesId, request.AllowedBookIds, request.AllowedChapterIds,
                    discussionTools, request.RequestId, request.Question)
                { ExpectedSourceHashes = request.SourceHashes, ContextScope = request.ContextScope }, cancellationToken).ConfigureAwait(false);
            using var discussionRegistration = cancellationToken.Register(discussionSession.Dispose);
            AgentReply discussion;
            // An oversized scoped prompt throws here, whereas the chapter path falls back to the
            // ordinary runner instead.
            if (continuityPrompt.Length > 100_000)
                throw new AgentRunException("This scoped discussion is too large. Choose a smaller scope.", false);
            var discussionReply = await _runner.RunAsync(harness, executablePath, continuityPrompt, discussionSession, discussionTools, cancellationToken, request.ModelId).ConfigureAwait(false);
            try
            {
                // A reply counts as parsed only when it has a string "reply" property; a JSON null
                // is turned into a JsonException so it reaches the fallback.
                using var parsed = System.Text.Json.JsonDocument.Parse(ContinuityAgentRunService.JsonReply(discussionReply));
                var box = parsed.RootElement.GetProperty("reply");
                var text = box.GetString()
                    ?? throw new System.Text.Json.JsonException();
                // Progress is reported only for parsed text; the raw fallback is returned without
                // a progress report.
                progress?.Report(text);
                discussion = new AgentReply(text);
            }
            catch (Exception error) when (error is System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException)
            { discussion = new AgentReply(discussionReply); }
            return discussion;
        }

        var chapterId = request.ChapterId
            ?? throw new InvalidDataException("Choose a chapter.");
        // The chapter is read from the library so the request's body can be compared with saved
        // text.
        var current = await _library.ReadChapterAsync(chapterId, cancellationToken)
            .ConfigureAwait(false);
        // The ordinal comparison routes unsaved editor text to the ordinary path, because
        // continuity tools would read the saved version.
        if (!string.Equals(current.BodyMarkdown, request.Body, StringComparison.Ordinal))
            return await OrdinaryAsync(harness, executablePath, request, progress, cancellationToken)
                .ConfigureAwait(false);

        await using var broker = new ContinuityToolBroker(_library, _continuity, null, Search);
        var readTools = ContinuityToolCatalog.ReadTools.Where(x => x != "get_pulse")
            .Concat(ContinuityToolCatalog.ProposalTools).ToArray();
        // The session is limited to this chapter's series, book and chapter; a passage range is
        // added only when the selection is non-empty.
        using var session = await broker.OpenSessionAsync(new(
            current.SeriesId, [current.BookId], [current.Id], readTools,
            request.RequestId, request.Question)
            {
                ContextScope = request.ContextScope,
                ExplicitDraftInput = request.ExplicitDraftInput,
                PassageRanges = request.SelectionLength <= 0
                    ? []
                    : [new ContinuityPassageRange(current.Id, request.SelectionStart, request.SelectionLength)],
            }, cancellationToken)
            .ConfigureAwait(false);
        using var disposeWithCaller = cancellationToken.Register(session.Dispose);
        // The source block gives the model the chapter id, saved hash and selection it is editing.
        continuityPrompt += "\nAPP-OWNED SOURCE:\n" + System.Text.Json.JsonSerializer.Serialize(
            new
            {
                chapterId = current.Id,
                sha256 = current.ContentHash,
                selectionStart = request.SelectionStart,
                selectionLength = request.SelectionLength,
            }, ContinuityWire.Json);
        // An oversized chapter prompt is not an error here; the ordinary runner handles the
        // request instead.
        if (continuityPrompt.Length > 100_000)
            return await OrdinaryAsync(harness, executablePath, request, progress, cancellationToken).ConfigureAwait(false);
        var modelReply = await _runner.RunAsync(
            harness, executablePath, continuityPrompt, session, readTools, cancellationToken, request.ModelId)
            .ConfigureAwait(false);
        AgentReply reply;
        try
        {
            using var parsed = System.Text.Json.JsonDocument.Parse(ContinuityAgentRunService.JsonReply(modelReply));
            var root = parsed.RootElement;
            var text = root.GetProperty("reply").GetString() ?? throw new System.Text.Json.JsonException();
            // A replacement is kept only when text is selected and the field is a JSON string; an
            // empty string is still accepted.
            string? replacement = request.SelectionLength > 0
                && root.TryGetProperty("replacement", out var replacementValue)
                && replacementValue.ValueKind == System.Text.Json.JsonValueKind.String
                ? replacementValue.GetString() : null;
            // A continuation must be allowed, a non-blank string, and at most 8000 characters. A
            // 9000-character continuation is dropped while the reply text is kept.
            string? continuation = request.AllowContinuation
                && root.TryGetProperty("continuation", out var continuationValue)
                && continuationValue.ValueKind == System.Text.Json.JsonValueKind.String
                && !string.IsNullOrWhiteSpace(continuationValue.GetString())
                && continuationValue.GetString()!.Length <= 8000
                    ? continuationValue.GetString() : null;
            reply = new AgentReply(text, replacement) { Continuation = continuation };
        }
        catch (Exception error) when (error is System.Text.Json.JsonException
            or InvalidOperationException or KeyNotFoundException)
        { reply = new AgentReply(modelReply); }
        // When the caller requires an edit and none was accepted, the run fails with a localized
        // message instead of returning text alone.
        if (request.RequireReplacement && reply.Replacement is null)
            throw new AgentRunException(L10n.T(
                "The agent did not return an edit. Try Rephrase again or give more specific instructions."), false);
        // Progress gets the final reply once, after parsing, rather than streamed fragments.
        progress?.Report(reply.Reply);
        return reply;
    }

    /// <summary>
    /// Validates the request's context, then runs it through the ordinary single-turn runner.
    /// </summary>
    private async Task<AgentReply> OrdinaryAsync(
        AgentHarness harness,
        string path,
        AgentWritingRequest request,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        // The optional context check runs first, so its exception stops the run before any agent
        // call.
        if (request.ValidateContext is not null)
            await request.ValidateContext(ct).ConfigureAwait(false);
        // Only a streaming runner receives the progress sink; otherwise no progress is reported on
        // this path.
        return OrdinaryRunner is IStreamingAgentRunService streaming
            ? await streaming.RunAsync(harness, path, request, progress, ct).ConfigureAwait(false)
            : await OrdinaryRunner.RunAsync(harness, path, request, ct).ConfigureAwait(false);
    }
}
