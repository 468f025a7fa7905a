/*
 * Builds a ReviewRunResult for each way a review agent pass can end: not configured, failed, or
 * complete after the raw grokContent is parsed by ReviewPrompt and its notes are anchored to text.
 * Merge folds several pass results for one agent into a single result.
 */
namespace Belretor.Domain;

public sealed record ReviewRunResult(
    string Agent,
    string Status,
    string Summary,
    string? Code,
    IReadOnlyList<ReviewNoteDraft> Notes,
    int PromptTokens,
    int CompletionTokens);

public static class ReviewAgentRun
{
    public static ReviewRunResult NotConfigured(string agent) =>
        new(agent, "not_configured", "Belretor is not configured.", "grok_not_configured", Array.Empty<ReviewNoteDraft>(), 0, 0);

    public static ReviewRunResult Failed(string agent, string? reason)
    {
        // A null or blank reason falls back to a fixed message; otherwise it is trimmed, so "
        // timeout \n" becomes "timeout".
        var text = string.IsNullOrWhiteSpace(reason)
            ? "The review agent could not finish. The draft was not changed."
            : reason.Trim();
        return new ReviewRunResult(agent, "failed", text, null, Array.Empty<ReviewNoteDraft>(), 0, 0);
    }

    public static ReviewRunResult Complete(
        string agent,
        string manuscript,
        string grokContent,
        int promptTokens,
        int completionTokens)
    {
        var payload = ReviewPrompt.Parse(grokContent);
        // Notes are anchored against this one manuscript string; the overload below anchors them
        // within the chapter list instead.
        var notes = ReviewPrompt.AnchorAll(manuscript, payload.Notes);
        return new ReviewRunResult(agent, "complete", payload.Summary, null, notes, promptTokens, completionTokens);
    }

    public static ReviewRunResult Complete(
        string agent,
        IReadOnlyList<ReviewChapterText> chapters,
        string grokContent,
        int promptTokens,
        int completionTokens)
    {
        var payload = ReviewPrompt.Parse(grokContent);
        var notes = ReviewPrompt.AnchorInChapters(chapters, payload.Notes);
        return new ReviewRunResult(agent, "complete", payload.Summary, null, notes, promptTokens, completionTokens);
    }

    public static ReviewRunResult Merge(string agent, IReadOnlyList<ReviewRunResult> parts)
    {
        // No parts, or parts that all failed, give a failed merge; when all failed, the first
        // part's summary becomes the reason.
        if (parts.Count == 0) return Failed(agent, "The review agent returned no passes.");
        if (parts.All(static p => p.Status == "failed"))
            return Failed(agent, parts[0].Summary);

        // Notes from every part are concatenated in part order, and the token totals below are
        // also summed over all parts, failed ones included.
        var notes = parts.SelectMany(static p => p.Notes).ToList();
        // Only complete parts with non-blank summaries count, and duplicates are dropped keeping
        // first order: summaries "A", "A" and "B" join to "A B".
        var summary = string.Join(" ", parts.Where(static p => p.Status == "complete" && !string.IsNullOrWhiteSpace(p.Summary))
            .Select(static p => p.Summary).Distinct());
        // Reached when no complete part has a non-blank summary.
        if (string.IsNullOrWhiteSpace(summary))
            summary = "Review pass finished.";
        return new ReviewRunResult(
            agent,
            "complete",
            summary,
            null,
            notes,
            parts.Sum(static p => p.PromptTokens),
            parts.Sum(static p => p.CompletionTokens));
    }
}
