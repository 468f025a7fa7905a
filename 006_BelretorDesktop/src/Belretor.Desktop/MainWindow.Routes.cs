/*
 * Routes requests for the agent chat, the book index and the continuity report, working out the
 * target series or chapter from the desk state. The index and continuity routes first check that
 * the desk is not busy and that book tools may be left. After each await they check the captured
 * navigation token again, so a request overtaken by newer navigation stops silently. When no
 * series can be resolved, both fall back to the bookshelf.
 */
using Avalonia;
using Avalonia.Controls;
using Belretor.Core.Library;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Views;
using Avalonia.Input;
using Belretor.Desktop.Continuity;
using Belretor.Desktop.Localization;
using Avalonia.Threading;

namespace Belretor.Desktop;

public partial class MainWindow : Window
{
    private async Task RouteSeriesNavigationAsync()
    {
        // Settings opened from the series workspace count as being in it, so the request returns
        // there for the series chat instead of a chapter chat.
        if (SeriesWorkspace.IsVisible || (Settings.IsVisible && settingsFromSeries))
        {
            if (Settings.IsVisible) ReturnFromSettings();
            await ShowSeriesChatAsync();
        }
        else if (desk.HasChapter && desk.Library is { } library
                 && desk.Book is { } book && desk.Session?.Current is { } chapter)
        {
            if (Settings.IsVisible) ReturnFromSettings();
            SelectionChat.Configure(agentPreferences);
            // A running chat is only revealed: the tools pane opens, the chapters pane hides when
            // the window is narrower than 1180 so both fit, and the chat tab is selected.
            if (SelectionChat.IsRunning)
            {
                focusMode = false; toolsVisible = true;
                if (Bounds.Width < 1180) chaptersVisible = false;
                ApplyPanes();
                ToolsTabs.SelectedItem = ChatTab;
                return;
            }
            // Without a captured selection the whole chapter is sent, starting at offset 0 with
            // the full editor text length, e.g. 0 and 5000 for a 5,000-character chapter.
            var passage = CapturePassage()
                ?? new LocalPassageContext(library.Info.Id, book.SeriesId, book.Id, chapter.Id,
                    desk.Session!.Title, Editor.Text, 0, Editor.Text.Length)
                    { WholeChapter = true };
            await OpenSelectionChatAsync(DeskAction.AskBelretor, passage, true);
        }
        else desk.SetNotice(L10n.M("Open a chapter to ask your agent."));
    }

    private async Task RouteBookIndexAsync(Guid? requestedSeries, BookIndexArea area, Guid? entryId)
    {
        var stillCurrent = CaptureSupportingNavigation();
        if (desk.Busy || !await CanLeaveBookToolsAsync() || !stillCurrent()) return;
        // With no library open there is no index to show, so the desk is shown with its chapters
        // pane instead.
        if (desk.Library is not { } library) { ShowDesk(); focusMode = false; chaptersVisible = true;
            if (Bounds.Width < 1180) toolsVisible = false; ApplyPanes(); return; }
        // The increment marks this call as newest; an earlier call holding an older number stops
        // at its next check.
        long navigation = ++indexNavigation;
        var editedBook = desk.Book?.Id;
        // Series order: explicit request, then the edited book's series, then the only series when
        // exactly one exists.
        Guid? seriesId = requestedSeries ?? desk.Book?.SeriesId
            ?? (desk.Series.Count == 1 ? desk.Series[0].Id : null);
        if (seriesId is null)
        {
            await RefreshBookshelfAsync();
            ShowBookshelf();
            return;
        }

        var series = (await library.ListSeriesAsync()).FirstOrDefault(item => item.Id == seriesId);
        // The library, book or navigation may have changed during the await, so every later step
        // repeats these checks.
        if (series is null || library != desk.Library || navigation != indexNavigation
            || editedBook != desk.Book?.Id || !stillCurrent()) return;
        // Chapters and the current chapter id only apply when the edited book belongs to the
        // chosen series; otherwise the chapter array is empty.
        var activeBook = desk.Book?.SeriesId == series.Id ? desk.Book : null;
        var chapters = activeBook is null ? [] : desk.Chapters.ToArray();
        var result = await bookIndex.OpenAsync(library, series, activeBook, chapters, desk.Session?.Current?.Id);
        if (result != BookIndexOpenResult.Opened) return;
        if (library != desk.Library || navigation != indexNavigation || editedBook != desk.Book?.Id
            || !stillCurrent()) return;
        await bookIndex.SelectAreaAsync(area, entryId);
        if (library != desk.Library || navigation != indexNavigation || editedBook != desk.Book?.Id
            || !stillCurrent()) return;
        ShowDesk(); focusMode = false; chaptersVisible = true;
        if (Bounds.Width < 1180) toolsVisible = false; ApplyPanes();
    }

    private async Task OpenContinuity(Guid? requestedSeries, string area, Guid? entryId)
    {
        var stillCurrent = CaptureSupportingNavigation();
        var library = desk.Library;
        if (library is null || desk.Busy || !await CanLeaveBookToolsAsync() || !stillCurrent()) return;
        // Unlike the index route, the book index's current series is also a fallback here.
        Guid? seriesId = requestedSeries ?? desk.Book?.SeriesId ?? bookIndex.SeriesId
            ?? (desk.Series.Count == 1 ? desk.Series[0].Id : null);
        if (seriesId is null)
        {
            await RefreshBookshelfAsync();
            ShowBookshelf();
            return;
        }

        var series = (await library.ListSeriesAsync()).FirstOrDefault(item => item.Id == seriesId);
        if (series is null || !stillCurrent()) return;
        try
        {
            await Continuity.OpenAsync(library, series, area, entryId);
            if (!stillCurrent()) return;
            HideContinuityNavigation(false); Continuity.IsVisible = true;
            ShowReportSurface(Continuity, $"{L10n.T(area == "timeline" ? "Timeline" : "Sources and facts")} · {series.Title}", null,
                Continuity.CanLeaveAsync);
            // Closing the report window clears the continuity selection by passing Guid.Empty.
            reportWindow!.Closed += (_, _) => Continuity.SelectSeries(Guid.Empty);
            SetContinuityProgress(continuityStatusText, continuityOperation is not null);
        }
        catch (Exception ex) { desk.SetNotice(L10n.Error(ex)); }
    }
}
