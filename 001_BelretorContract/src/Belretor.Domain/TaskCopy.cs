namespace Belretor.Domain;

/// <summary>
/// Words the author reads on the Tasks page.
/// </summary>
public static class TaskCopy
{
    public const string Working = "Working";
    public const string Done = "Done";
    public const string Failed = "Failed";
    public const string Cancelled = "Cancelled";

    public const string PageTitle = "Tasks";
    public const string PageLede =
        "Long-running work Belretor is doing for you. Opening a finished task takes you to the result. "
        + "Nothing is written into a chapter unless you accept it there.";
    public const string Empty =
        "Nothing on the list yet. A book review, Pulse, or a sweep across characters will show here.";
    public const string FlagOff = "Tasks is not on for this desk.";
    public const string LeaveThePage =
        "You can leave this page. Results appear here when it finishes.";
    public const string CancelConfirm =
        "Stop this task? Nothing already accepted is undone. The draft is unchanged.";
    public const string CancelledSummary = "Cancelled. The sheets were not changed.";

    // Character sweep. These are the words the author reads on
    // the Cast Playbill, so none of them names a column, a feature behind the
    // flag, or what the last build did not do.
    public const string SweepRunning = "Reading this cast. Suggested sheet updates will wait here until you accept them.";
    public const string SweepReady = "Suggested sheet updates are ready to review. Nothing is written until you accept.";
    public const string SweepEmpty = "No sheet updates to offer. The cast was not changed.";
    public const string SweepBusy = "Belretor is already updating this cast. Wait until it finishes. The sheets were not changed.";
    public const string SweepFailed = "Belretor could not finish this sweep. The sheets were not changed.";
    public const string SweepQueued = "That is on Tasks. Nothing is written until you accept the result.";

    /// <summary>
    /// Why a job type has to leave a running draft (spec §46.5 table). Offered to
    /// the author when they ask for something that will not run inline, so the
    /// app never says <c>queued</c> beside a dead feature flag.
    /// </summary>
    public const string InlineReason = "One sheet, or a named merge — stay in the conversation.";
    public const string MultiSheetReason = "More than one sheet — start a task the author can watch.";
    public const string SweepReason = "A sweep across the cast — start a task the author can watch.";

    /// <summary>Labels for the draft's own vocabulary, spelled for the page.</summary>
    public const string ProposalSuggested = "Suggested";
    public const string ProposalAccepted = "Accepted";
    public const string ProposalDismissed = "Dismissed";

    /// <summary>
    /// How much of a background run's summary a task card shows. The rest is one
    /// click away. The exact bytes are not in the promise. The length is.
    /// </summary>
    public const int CardSummaryLength = 280;

    /// <summary>
    /// Phrase elapsed time for a working task. Shared between generated prose and
    /// cached summaries so a run that has been going five minutes never reads
    /// "Working since 14:37" as if the machine had stopped.
    /// </summary>
    public static string WorkingFor(TimeSpan elapsed)
    {
        // A negative span is clamped to zero so it reads "Just started." rather than a negative
        // count.
        if (elapsed < TimeSpan.Zero)
            elapsed = TimeSpan.Zero;

        // This truncates rather than rounds, so 59 seconds still reads "Just started." and
        // 1h59m59s reads 1 hour 59 minutes.
        var totalMinutes = (int)elapsed.TotalMinutes;
        if (totalMinutes < 1)
            return "Just started.";
        if (totalMinutes < 60)
            return totalMinutes == 1 ? "Working for 1 minute." : $"Working for {totalMinutes} minutes.";

        var hours = (int)elapsed.TotalHours;
        // Minutes are the remainder after whole hours. At 125 minutes this gives "Working for 2
        // hours 5 minutes."; at 120 the minutes clause is dropped.
        var minutes = totalMinutes - hours * 60;
        var time = hours == 1 ? "1 hour" : $"{hours} hours";
        if (minutes == 0)
            return $"Working for {time}.";
        var remainder = minutes == 1 ? "1 minute" : $"{minutes} minutes";
        return $"Working for {time} {remainder}.";
    }

    /// <summary>
    /// "not_configured" is shown to the author as Failed. Unknown statuses pass through raw, and
    /// null becomes an empty string.
    /// </summary>
    public static string StatusLabel(string? status) => status switch
    {
        "running" => Working,
        "complete" => Done,
        "failed" => Failed,
        "not_configured" => Failed,
        "cancelled" => Cancelled,
        _ => status ?? ""
    };

    public static string ProposalStatusLabel(string? status) => status switch
    {
        "proposed" => ProposalSuggested,
        "accepted" => ProposalAccepted,
        "dismissed" => ProposalDismissed,
        _ => status ?? ""
    };

    /// <summary>True for the plain-English status words, false for exceptions.</summary>
    public static bool IsPlainStatus(string label) =>
        label == Working || label == Done || label == Failed || label == Cancelled;

    /// <summary>
    /// The card line for a job. A working one leads with elapsed time and the stored
    /// sentence, because a model that has not said anything yet is the common shape
    /// of "running" and the page still has to say what is happening in it.
    /// </summary>
    public static string CardSummary(string? status, string? stored, string? progress, string fallback)
    {
        if (AiRunStatuses.IsRunning(status))
        {
            // Progress wins whenever it has visible text. Running text is collapsed to one line
            // but not cut to CardSummaryLength.
            var working = string.IsNullOrWhiteSpace(progress) ? stored : progress;
            if (!string.IsNullOrWhiteSpace(working))
                return Collapse(working!);
            return LeaveThePage;
        }

        // A finished card uses the stored summary, or the fallback when that is blank, and always
        // goes through Brief.
        return Brief(string.IsNullOrWhiteSpace(stored) ? fallback : stored!);
    }

    /// <summary>
    /// One line of a finished task's story, not its whole report. The first run sent
    /// each card its full <c>summary</c> and the page grew unbounded, which the seam
    /// inventory (spec §46) calls the one presentation failure with real cost. The
    /// stored text is untouched, so Result still shows it all.
    /// </summary>
    public static string Brief(string? text)
    {
        var one = Collapse(text);
        if (one.Length <= CardSummaryLength)
            return one;

        var window = one[..CardSummaryLength];
        var sentence = LastSentenceEnd(window);
        // The 80-character floor stops a short opening sentence from becoming the whole card. It
        // then falls back to a word boundary, and if there is none, to a hard cut at 280. Both
        // fallbacks append "…", so they can return 281 characters.
        if (sentence >= 80)
            return one[..(sentence + 1)].TrimEnd();

        var space = window.LastIndexOf(' ');
        if (space >= 80)
            return window[..space].TrimEnd() + "…";

        return window.TrimEnd() + "…";
    }

    static string Collapse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";
        // A null separator splits on every whitespace character, so "a \n\t b" becomes "a b" and
        // newlines never reach a card.
        return string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    static int LastSentenceEnd(string window)
    {
        // -1 means no terminator was found, which always fails the 80 check in Brief.
        var last = -1;
        for (var i = 0; i < window.Length; i++)
        {
            var c = window[i];
            if (c is '.' or '!' or '?' or '…')
                // "3.14" should not end a sentence. A terminator ends the line only
                // when whitespace follows it, or it is the last one in the window.
                if (i + 1 >= window.Length || char.IsWhiteSpace(window[i + 1]))
                    last = i;
        }
        return last;
    }
}
