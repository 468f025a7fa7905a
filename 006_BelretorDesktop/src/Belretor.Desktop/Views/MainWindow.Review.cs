/*
 * Review and supporting-surface handlers of the main window open indexed books, proposal queues
 * and report surfaces only after the current view agrees to be left. After each await, they check
 * again that the series, library and navigation captured beforehand are still current. Progress
 * callbacks and evidence checks from an older state are dropped by comparing the library,
 * cancellation source or job against the window's live fields.
 */
using Avalonia.Controls;
using Belretor.Core.Library;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Localization;
using Belretor.Desktop.Views;

namespace Belretor.Desktop;

public partial class MainWindow : Window
{
    private async void ImportIndexedBook(Guid id)
    {
        if (await CanLeaveBookToolsAsync())
            await ImportBookAsync(id);
    }

    private async Task<bool> OpenSupportingSurfaceAsync(BookIndexView index, Control body, string title)
    {
        var canReplace = CaptureSupportingNavigation();
        var seriesId = SeriesWorkspace.SeriesId;
        // CloseReportAsync runs first, and the captured navigation, workspace visibility and
        // series id are all checked afterwards, so switching series while the report closes stops
        // the replacement.
        if (!await CloseReportAsync() || !canReplace() || !SeriesWorkspace.IsVisible || seriesId != SeriesWorkspace.SeriesId)
            return false;
        ShowReportSurface(body, title, null, index.CanLeaveAsync);
        // Whenever the report window closes, the index view restores its details.
        reportWindow.Closed += (_, _) => index.RestoreDetails();
        return true;
    }

    private async void ShowEntryChat(LocalBibleEntry entry) => await ShowSeriesChatAsync(entry);

    private async void InspectEntry(LocalBibleEntry entry) =>
        await OpenContinuity(entry.SeriesId, entry.EntryType == "character" ? "characters" : "lore", entry.Id);

    private async void OpenSeriesProposals(BookIndexView index, string kind)
    {
        var library = desk.Library;
        if (library is null || index.SeriesId is not { } seriesId || !await index.CanLeaveAsync())
            return;
        var canReplace = CaptureSupportingNavigation();
        proposalQueue.ShowState("pending");
        await proposalQueue.OpenAsync(library, seriesId, kind, null);
        // Opening the queue is awaited, so ownership and the series id are checked again before
        // the review is shown.
        if (!canReplace() || SeriesWorkspace.SeriesId != seriesId)
            return;
        await ShowProposalReviewAsync(proposalQueue);
    }

    /// <summary>
    /// The returned check passes only while the earlier check holds, the navigation counter still
    /// equals version, and the library instance is unchanged.
    /// </summary>
    private Func<bool> OwnsSeriesNavigation(Func<bool> current, long version, ILocalLibrary library) =>
        () => current() && version == seriesNavigation && ReferenceEquals(library, desk.Library);

    private static Func<LocalSeries, bool> MatchesSeries(Guid seriesId) => s => s.Id == seriesId;

    private bool IsPreferredHarness(AgentHarness h) => h.Id == agentPreferences.Preferred;

    private void ReportBookAnalysisProgress(
        ILocalLibrary library,
        CancellationTokenSource cancel,
        BookReviewJob job,
        BookAnalysisProgress p
    )
    {
        // Progress is ignored if the library changed, a different or cancelled operation is
        // current, or the current job has another id.
        if (library != desk.Library || bookAnalysisOperation != cancel || cancel.IsCancellationRequested || bookAnalysisJob?.Id != job.Id)
            return;
        // The record copy keeps every field of job except RunId, which comes from the progress.
        bookAnalysisJob = job with {RunId = p.RunId};
        bookReview.UpdateJob(bookAnalysisJob, L10n.F("{0}: {1}/{2} · {3}", L10n.T(p.Phase), p.Complete, p.Total, p.Chapter));
    }

    private async Task RegisterReviewResultAsync(Guid? originTurn, LocalBookAnalysisRun run)
    {
        // Only runs of kind "review" started from a chat turn are linked back to that turn.
        if (originTurn is { } turn && run.Kind == "review")
            await SelectionChat.RegisterReportResultAsync(turn, new LocalAgentReportLink("review", run.BookId, run.Id));
    }

    private Func<bool> ReviewActionOwner(ReportWindow modal, ILocalLibrary library, LocalBook book, Guid? run) =>
        () => OwnsReviewAction(modal, library, book, run);

    private Task<bool> EvidenceStillExactAsync(
        ILocalLibrary library,
        Func<bool> owns,
        LocalBook book,
        LocalAnalysisEvidence evidence
    ) => Task.Run(async () =>
    {
        // The chapter must still belong to the book, and library and ownership are checked again
        // after each awaited read.
        if (library != desk.Library || !owns() || !(await library.ListChaptersAsync(book.Id)).Any(c => c.Id == evidence.ChapterId))
            return false;
        if (library != desk.Library || !owns())
            return false;
        var chapter = await library.ReadChapterAsync(evidence.ChapterId);
        // Evidence counts as exact when the chapter hash equals the recorded source hash and the
        // rules check on the body also passes.
        return library == desk.Library && owns() && chapter.ContentHash == evidence.SourceHash && LocalBookAnalysisRules.Exact(chapter.BodyMarkdown, evidence);
    });
}
