/*
 * Splits chapter text into overlapping, token-bounded windows for embedding, and runs continuity
 * searches and the local model lifecycle for the desktop. ContinuityPassageSegmenter measures text
 * with the embedding service's tokenizer, or with a length estimate when no model identity is set,
 * and returns windows plus standalone sentences. ContinuitySearchController captures a search
 * scope and keeps one query or rebuild current at a time. A version counter stops a superseded
 * operation from overwriting newer state. ContinuitySearchRuntime wires the library, embeddings,
 * search service and controller together, and serialises model loading, unloading, downloading and
 * disposal behind one semaphore.
 */
using Belretor.Core.Library;

namespace Belretor.Desktop.Continuity;

/// <summary>
/// Offset is the index in the segmented body where Text begins.
/// </summary>
public sealed record ContinuityTextWindow(int Offset, string Text);

public static class ContinuityPassageSegmenter
{
    /// <summary>
    /// Names the rules applied in Segment: windows of 96 tokens, an overlap of about 24 tokens, and
    /// extra sentence windows.
    /// </summary>
    public const string Version = "paragraph-window96-overlap24-sentences-v2";

    /// <summary>
    /// An empty or whitespace-only body returns an empty array. InvalidDataException is thrown when
    /// a single character exceeds 96 tokens.
    /// </summary>
    public static IReadOnlyList<ContinuityTextWindow> Segment(string body,
        IContinuityEmbeddingService embedding)
    {
        // Without a model identity, tokens are estimated as length/4+5, so 367 chars count as 96
        // tokens and 368 chars as 97. The binary search below relies on this count growing with
        // prefix length.
        int Tokens(string text) => embedding.Identity is null
            ? text.Length / 4 + 5
            : embedding.CountTokens(text, false);
        var result = new List<ContinuityTextWindow>();
        for (var start = 0; start < body.Length;)
        {
            if (string.IsNullOrWhiteSpace(body[start..])) break;
            var end = start; var lastBreak = -1;
            // Evaluate every character-safe prefix size in O(log N).
            var boundaries = new List<int> { start };
            // Collects every prefix end that doesn't split a surrogate pair, stopping about 2048
            // chars past start, so no longer prefix is ever measured.
            for (var position = start; position < body.Length;)
            {
                position += char.IsHighSurrogate(body[position]) &&
                    position + 1 < body.Length && char.IsLowSurrogate(body[position + 1])
                    ? 2 : 1;
                boundaries.Add(position);
                if (position - start >= 2048) break;
            }
            // Binary search for the longest candidate prefix of at most 96 tokens. If even the
            // first character is too long, end stays at start.
            for (int low = 1, high = boundaries.Count - 1; low <= high;)
            {
                var middle = (low + high) / 2;
                if (Tokens(body[start..boundaries[middle]]) <= 96) { end = boundaries[middle]; low = middle + 1; }
                else high = middle - 1;
            }
            // lastBreak becomes the position just after the last newline or sentence terminator
            // inside the window.
            for (var i = start; i < end; i++) if (body[i] is '\n' or '.' or '!' or '?' or '。' or '！' or '？') lastBreak = i + 1;
            // A break is ignored when the text before it is under 40 tokens (under 140 chars when
            // estimated), so windows aren't cut into small fragments.
            if (lastBreak > start && Tokens(body[start..lastBreak]) < 40) lastBreak = -1;
            if (end == start) throw new InvalidDataException("A source character cannot fit in the embedding window.");
            // The window that reaches the end of the body keeps its full length, since no text
            // follows it.
            if (end < body.Length && lastBreak > start) end = lastBreak;
            result.Add(new(start, body[start..end]));
            if (end == body.Length) break;
            var next = end;
            // Walks back from end one character or surrogate pair at a time while the suffix stays
            // within 24 tokens. With the estimate, that is up to 79 chars of overlap.
            while (next > start)
            {
                var candidate = next - (char.IsLowSurrogate(body[next - 1]) && next > 1 &&
                    char.IsHighSurrogate(body[next - 2]) ? 2 : 1);
                if (Tokens(body[candidate..end]) > 24) break;
                next = candidate;
            }
            var boundary = next;
            // Moves the overlap start forward to the next word start so the next window doesn't
            // begin mid-word. If no whitespace comes before end, it falls back to the token-based
            // position.
            while (next < end && next > 0 && !char.IsWhiteSpace(body[next - 1])
                && !char.IsWhiteSpace(body[next])) next++;
            if (next == end) next = boundary;
            // Steps past a low surrogate so a window never starts inside a pair.
            if (next < body.Length && char.IsLowSurrogate(body[next])) next++;
            // If the overlap collapsed to start or reached end, the next window starts at end, so
            // every iteration advances.
            start = next > start && next < end ? next : end;
        }
        // A single window already covers the whole body, so sentence windows are added only when
        // the body was split.
        if (result.Count > 1)
        {
            var sentenceStart = 0;
            // Each sentence ends at a terminator or at the final character, with leading
            // whitespace skipped. Only sentences of 8 to 96 tokens are kept.
            for (var i = 0; i < body.Length; i++)
            {
                var boundary = body[i] is '\n' or '.' or '!' or '?' or '。' or '！' or '？';
                if (!boundary && i != body.Length - 1) continue;
                var sentenceEnd = i + 1;
                while (sentenceStart < sentenceEnd && char.IsWhiteSpace(body[sentenceStart])) sentenceStart++;
                if (sentenceEnd > sentenceStart)
                {
                    var text = body[sentenceStart..sentenceEnd]; var tokens = Tokens(text);
                    if (tokens >= 8 && tokens <= 96) result.Add(new(sentenceStart, text));
                }
                sentenceStart = sentenceEnd;
            }
        }
        // A sentence identical to a window at the same offset is kept once. Results sort by
        // offset, then shorter text first.
        return result.DistinctBy(w => (w.Offset, w.Text))
            .OrderBy(w => w.Offset).ThenBy(w => w.Text.Length).ToArray();
    }
}

public sealed class ContinuitySearchController : IAsyncDisposable
{
    private readonly ILocalLibrary library;
    private readonly ContinuitySearchService search;
    /// <summary>
    /// Token source of the current operation; Cancel cancels it.
    /// </summary>
    private CancellationTokenSource? query;
    /// <summary>
    /// Cancel increments version. Each operation records the value and updates shared state only
    /// while its value still matches.
    /// </summary>
    private long version;
    private Guid seriesId;
    private Guid? bookId;

    public ContinuitySearchController(ILocalLibrary library, ContinuitySearchService search)
    { this.library = library; this.search = search; Lens = new(null, null, null); Status = ""; }

    public LocalKnowledgeLens Lens { get; private set; }
    public ContinuitySearchResult? Result { get; private set; }
    public ContinuitySearchScope? Scope { get; private set; }
    public bool IsBusy { get; private set; }
    public string Status { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// The series is checked before anything is cancelled, so an unknown id throws and leaves the
    /// current state unchanged.
    /// </summary>
    public async Task OpenAsync(Guid series, Guid? book = null)
    {
        var allSeries = await library.ListSeriesAsync();
        if (!allSeries.Any(s => s.Id == series)) throw new InvalidDataException("Choose a series.");
        Cancel();
        seriesId = series; bookId = book; Lens = new(null, null, null); Result = null; Scope = null; Status = "";
        Changed?.Invoke();
    }

    /// <summary>
    /// A new lens clears the shown result, which was captured under the previous lens.
    /// </summary>
    public void SetLens(LocalKnowledgeLens lens) { Cancel(); Lens = lens; Result = null; Scope = null; Changed?.Invoke(); }

    /// <summary>
    /// Every operation calls Cancel first, so at most one query or rebuild is current. Changed
    /// fires even when nothing was running.
    /// </summary>
    public void Cancel()
    {
        version++; query?.Cancel(); query = null;
        if (IsBusy) Status = "Search stopped.";
        IsBusy = false; Changed?.Invoke();
    }

    public async Task<ContinuitySearchResult> QueryAsync(string text,
        string mode = "hybrid", CancellationToken ct = default)
    {
        Cancel();
        using var request = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source lets either the caller's token or a later Cancel stop this request.
        query = request; var owner = version; IsBusy = true;
        Status = "Searching continuity…"; Result = null; Changed?.Invoke();
        try
        {
            // The scope is limited to the open book when one is set; otherwise it covers the
            // series.
            var scope = await search.CaptureScopeAsync(seriesId,
                bookId is null ? null : [bookId.Value], null, Lens, true, request.Token);
            var result = await search.SearchAsync(scope, text, 10, mode, request.Token);
            request.Token.ThrowIfCancellationRequested();
            // A superseded query surfaces as cancellation, so its result never replaces newer
            // state.
            if (owner != version) throw new OperationCanceledException(request.Token);
            Scope = scope; Result = result; Status = result.Status; return result;
        }
        catch (OperationCanceledException) { if (owner == version) Status = "Search stopped."; throw; }
        catch (Exception) when (owner == version)
        { Status = "Search unavailable. Retry or rebuild the local index."; throw; }
        finally
        {
            // Only the current operation clears IsBusy and query; a superseded one leaves them to
            // its successor.
            if (owner == version) { IsBusy = false; query = null; Changed?.Invoke(); }
        }
    }

    /// <summary>
    /// Exceptions propagate without a status message of their own. The finally still clears IsBusy
    /// when this rebuild is current.
    /// </summary>
    public async Task RebuildAsync(CancellationToken ct = default)
    {
        Cancel();
        using var request = CancellationTokenSource.CreateLinkedTokenSource(ct);
        query = request; var owner = version; IsBusy = true;
        Status = "Rebuilding the local search index…"; Result = null; Changed?.Invoke();
        try
        {
            await search.RebuildAsync(seriesId, request.Token);
            if (owner == version) Status = "Local search index rebuilt.";
        }
        finally
        {
            if (owner == version) { IsBusy = false; query = null; Changed?.Invoke(); }
        }
    }

    /// <summary>
    /// Returns false until a search has completed. After that, the service decides whether the
    /// captured scope still matches the library.
    /// </summary>
    public async Task<bool> IsCurrentAsync(CancellationToken ct = default)
    {
        var scope = Scope;
        return scope is not null && await search.IsCurrentAsync(scope, ct);
    }

    public async Task<Guid?> SourceBookAsync(LocalAnalysisEvidence source, CancellationToken ct = default)
    {
        // The returned authorship comes from the same captured source grant
        // as the displayed result, not from mutable view-model evidence.
        var scope = Scope;
        // Returns null when no result is shown or its scope is stale. Otherwise the book comes
        // from the first granted source with the same chapter id and hash.
        if (scope is null || !await search.IsCurrentAsync(scope, ct)) return null;
        return scope.Grant.Sources.FirstOrDefault(s => s.ChapterId == source.ChapterId && s.Hash == source.SourceHash)?.BookId;
    }

    public ValueTask DisposeAsync() { Cancel(); return ValueTask.CompletedTask; }
}

public sealed class ContinuitySearchRuntime : IAsyncDisposable
{
    // One gate owns every model transition.
    private readonly SemaphoreSlim modelWork = new(1);
    /// <summary>
    /// Cancelled on disposal and linked into every model operation, so queued and running work
    /// stops.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly object lifecycle = new();
    /// <summary>
    /// initialisation holds the shared start-up task, and disposal lets DisposeAsync return the
    /// same task every time.
    /// </summary>
    private Task? initialisation, disposal;
    private bool disposed;

    public LocalEmbeddingModelManager Models { get; }
    public LocalSemanticSearchPreferences Preferences { get; }
    public OnnxEmbeddingService Embeddings { get; }
    public string ModelAvailability { get; private set; } = "unchecked";
    public ContinuitySearchService Search { get; }
    public ContinuitySearchController Controller { get; }
    public ContinuitySearchRuntime(ILocalLibrary library,
        LocalEmbeddingModelManager models, LocalSemanticSearchPreferences preferences)
    {
        Models = models; Preferences = preferences;
        Embeddings = new(models);
        // The library instance must also implement the knowledge and analysis interfaces, or these
        // casts throw InvalidCastException.
        Search = new(library, (ILocalKnowledgeLibrary)library, (ILocalBookAnalysisLibrary)library, Embeddings, null, true);
        Controller = new(library, Search);
    }
    public async Task InitialiseAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        Task operation;
        lock (lifecycle)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Reuses a running or completed initialisation, and starts a new one only after
            // cancellation or failure. It runs without a caller token, so one caller giving up
            // doesn't cancel it for the others.
            initialisation = initialisation is null || initialisation.IsCanceled || initialisation.IsFaulted
                ? ModelOperationAsync(InitialiseCoreAsync, CancellationToken.None)
                : initialisation;
            operation = initialisation;
        }
        // The caller's token only abandons this wait, not the shared work.
        await operation.WaitAsync(ct).ConfigureAwait(false);
    }

    private async Task InitialiseCoreAsync(CancellationToken ct)
    {
        // Availability first reflects verification. It is replaced by the embedding status only
        // when the preference has semantic search enabled.
        ModelAvailability = await Models.VerifyAsync(ct).ConfigureAwait(false);
        if (Preferences.Enabled)
        {
            await Embeddings.LoadAsync(ct).ConfigureAwait(false);
            ModelAvailability = Embeddings.Status;
        }
    }

    public Task EnableAsync(bool enabled, CancellationToken ct = default)
        => ModelOperationAsync(token => EnableCoreAsync(enabled, token), ct);

    private async Task EnableCoreAsync(bool enabled, CancellationToken ct)
    {
        if (enabled)
        {
            var ready = await Embeddings.LoadAsync(ct).ConfigureAwait(false);
            ModelAvailability = Embeddings.Status;
            // The status is recorded before throwing, so it still describes why loading failed.
            if (!ready) throw new InvalidDataException("Semantic search unavailable. Download or retry the local model.");
        }
        else await Embeddings.UnloadAsync(ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        // The preference is saved only after the load or unload succeeded and the operation wasn't
        // cancelled.
        Preferences.SetEnabled(enabled);
    }

    public Task DownloadAsync(IProgress<long>? progress = null, CancellationToken ct = default)
        => ModelOperationAsync(async token =>
        {
            await Models.DownloadAsync(progress, token).ConfigureAwait(false);
            // Calls EnableCoreAsync directly because this lambda already holds the gate, and
            // SemaphoreSlim is not reentrant.
            await EnableCoreAsync(true, token).ConfigureAwait(false);
        }, ct);

    private async Task ModelOperationAsync(Func<CancellationToken, Task> action, CancellationToken ct)
    {
        lock (lifecycle) ObjectDisposedException.ThrowIf(disposed, this);
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        // Waiting for the gate can be cancelled by the caller or by disposal.
        await modelWork.WaitAsync(operation.Token).ConfigureAwait(false);
        try
        {
            operation.Token.ThrowIfCancellationRequested();
            await action(operation.Token).ConfigureAwait(false);
            // An operation cancelled mid-way reports cancellation even if the action finished.
            operation.Token.ThrowIfCancellationRequested();
        }
        finally { modelWork.Release(); }
    }
    public ValueTask DisposeAsync()
    {
        // Inside the lock, the tuple sets disposed before DisposeCoreAsync starts, and ??= hands
        // the same task to every later caller.
        lock (lifecycle) return new(disposal ??= (disposed = true, DisposeCoreAsync()).Item2);
    }

    private async Task DisposeCoreAsync()
    {
        lifetime.Cancel();
        await Controller.DisposeAsync();
        // Waiting for the gate without a token lets a running model operation finish unwinding
        // before the search service and model are torn down.
        await modelWork.WaitAsync().ConfigureAwait(false);
        try
        {
            await Search.DisposeAsync();
            await Embeddings.UnloadAsync();
            Embeddings.Dispose();
        }
        finally { modelWork.Release(); }
    }
}
