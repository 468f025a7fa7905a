namespace Belretor.Desktop.Spelling;

/// <summary>
/// The spelling findings for the open chapter: checks run in the background, edits move or drop findings,
/// and ignored words stay ignored across checks until <see cref="Reset"/>.
/// </summary>
public sealed class SpellingSession(SpellingEngine? engine) : IDisposable
{
    private readonly SpellingEngine engine = engine ?? new();
    private readonly HashSet<string> ignoredWords = [];
    private List<SpellingIssue> issues = [], ignoredOnce = [];
    private readonly List<(int Offset, int Removed, int Inserted)> pending = [];
    private CancellationTokenSource? running;
    private bool manual;

    public bool Active { get; private set; }
    public IReadOnlyList<SpellingIssue> Issues => issues;
    public bool IsChecking => running is not null;
    /// <summary>A manual check's findings no longer cover everything written since.</summary>
    public bool NeedsRerun { get; private set; }
    public event Action? Changed;

    public async Task CheckAsync(string text, string language, IEnumerable<string> known, bool manual)
    {
        running?.Cancel();
        var cancellation = running = new CancellationTokenSource();
        pending.Clear();
        var knownWords = known.Select(SpellingEngine.Normalise).ToHashSet();
        Changed?.Invoke();
        try
        {
            var found = await Task.Run(() => Find(text, language, knownWords, cancellation.Token), cancellation.Token);
            if (cancellation != running) return;
            foreach (var (offset, removed, inserted) in pending) found = Shift(found, offset, removed, inserted);
            issues = found.Where(i => !ignoredWords.Contains(SpellingEngine.Normalise(i.Word)) && !ignoredOnce.Contains(i)).ToList();
            this.manual = manual;
            NeedsRerun = manual && pending.Count > 0;
            Active = true;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        finally
        {
            if (cancellation == running)
            {
                running = null;
                Changed?.Invoke();
            }
            cancellation.Dispose();
        }
    }

    /// <summary>Follows a document change: later findings move, findings the change touches go.</summary>
    public void Edit(int offset, int removed, string inserted)
    {
        if (running is not null) pending.Add((offset, removed, inserted.Length));
        if (!Active) return;
        issues = Shift(issues, offset, removed, inserted.Length);
        ignoredOnce = Shift(ignoredOnce, offset, removed, inserted.Length);
        NeedsRerun |= manual;
        Changed?.Invoke();
    }

    public void Reset()
    {
        Stop();
        issues = [];
        ignoredOnce = [];
        ignoredWords.Clear();
        Active = NeedsRerun = false;
        Changed?.Invoke();
    }

    /// <summary>The known words changed: a running check is stale and the findings need another check.</summary>
    public void Invalidate()
    {
        NeedsRerun = Active || IsChecking;
        Stop();
        Changed?.Invoke();
    }

    public void RemoveKnown(IEnumerable<string> known)
    {
        var words = known.Select(SpellingEngine.Normalise).ToHashSet();
        issues = issues.Where(i => !IsKnown(words, i.Word)).ToList();
        Changed?.Invoke();
    }

    /// <summary>Ignores this finding once, or its word everywhere in the chapter.</summary>
    public void Ignore(SpellingIssue issue, bool all = false)
    {
        if (all)
        {
            var word = SpellingEngine.Normalise(issue.Word);
            ignoredWords.Add(word);
            issues = issues.Where(i => SpellingEngine.Normalise(i.Word) != word).ToList();
        }
        else
        {
            ignoredOnce.Add(issue);
            issues = issues.Where(i => i != issue).ToList();
        }
        Changed?.Invoke();
    }

    /// <summary>The finding is still listed and the text still holds its word where it was found.</summary>
    public bool IsCurrent(SpellingIssue issue, string text) =>
        issues.Contains(issue) && issue.End <= text.Length && text.AsSpan(issue.Start, issue.Length).SequenceEqual(issue.Word);

    public void Dispose() => Stop();

    private void Stop()
    {
        running?.Cancel();
        running = null;
        pending.Clear();
    }

    private List<SpellingIssue> Find(string text, string language, HashSet<string> known, CancellationToken cancellation)
    {
        var found = new List<SpellingIssue>();
        foreach (var token in SpellingTokeniser.Tokens(text, cancellation))
        {
            cancellation.ThrowIfCancellationRequested();
            if (!IsKnown(known, token.Word) && !engine.Check(language, token.Word)) found.Add(token);
        }
        return found;
    }

    // Known names also stand in their possessive ("Aria's").
    private static bool IsKnown(HashSet<string> known, string word)
    {
        var key = SpellingEngine.Normalise(word);
        return known.Contains(key) || key.EndsWith("'s", StringComparison.Ordinal) && known.Contains(key[..^2]);
    }

    private static List<SpellingIssue> Shift(List<SpellingIssue> list, int offset, int removed, int inserted) =>
        list.Where(i => i.End < offset || i.Start > offset + removed)
            .Select(i => i.Start > offset + removed ? i with { Start = i.Start + inserted - removed } : i).ToList();
}
