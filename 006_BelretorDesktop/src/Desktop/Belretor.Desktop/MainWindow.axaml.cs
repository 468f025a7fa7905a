/*
 * Event handlers and focus helpers for the main window. They pass editor, timer and window events
 * on to state the window keeps: the desk, the return-break tracker, the pending reference click
 * and reference popup, the follow and roll-fit timers, and the typing previewer. Timer ticks stop
 * their timer before working, so each start gives one run. On close, handlers stop the timers,
 * drop the references subscription and dispose the typing previewer.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Belretor.Core.Library;

namespace Belretor.Desktop;

/// <summary>The author's single desk: the series library, one book open.</summary>
public partial class MainWindow : Window
{
    private async void OnAutosaveTick(object? sender, EventArgs e)
    {
        // Autosave needs three things: the desk is not busy, a session exists and is dirty, and
        // there is no conflict. Comparing IsDirty with true counts a missing session as clean.
        if (!this.desk.Busy && this.desk.Session?.IsDirty == true && !this.desk.HasConflict)
        {
            await RunAsync(() => this.desk.SaveAsync("autosave"), retryPoisoned: false);
        }
    }

    private async void OnWindowOpened(object? sender, EventArgs e)
    {
        // When reports are not allowed, the introduction is shown and startup from arguments is
        // skipped.
        if (!this.reporting.ReportsAllowed)
        {
            ShowIntroduction(false);
            return;
        }

        await StartFromArgumentsAsync();
    }

    private void FocusEditor()
    {
        if (this.desk.HasChapter && this.DeskGrid.IsVisible)
        {
            this.Editor.TextArea.Focus();
        }
    }

    private bool IsOpenSeries(LocalSeries series)
    {
        // When no book is open, the book index's series id is used for the match instead.
        return series.Id == (this.desk.Book?.SeriesId ?? this.bookIndex.SeriesId);
    }

    private void FocusLibraryMenu()
    {
        if (this.Bookshelf.IsVisible && !this.desk.Busy)
        {
            this.Bookshelf.FindControl<Button>("LibraryMenuButton")?.Focus();
        }
    }

    private void OnEditorTextInputDuringBreak(object? sender, TextInputEventArgs e)
    {
        // A null buffer means no break is in progress, so the text goes to the editor as usual.
        if (this.typingDuringBreak is null)
        {
            return;
        }

        this.typingDuringBreak.Append(e.Text);
        // Marking the input handled keeps handlers that skip handled events from acting on it.
        e.Handled = true;
    }

    private void OnEditorKeyDownForBreaks(object? sender, KeyEventArgs e)
    {
        // Any key except Return resets return-break tracking, so only an unbroken run of Return
        // presses keeps it going.
        if (e.Key != Key.Return)
        {
            this.returnBreaks.Reset();
        }
    }

    private void OnEditorPointerPressedForBreaks(object? sender, PointerPressedEventArgs e)
    {
        this.returnBreaks.Reset();
    }

    private void OnEditorLostFocusForBreaks(object? sender, FocusChangedEventArgs e)
    {
        this.returnBreaks.LoseFocus();
    }

    private void OnDocumentChangedForBreaks(object? sender, EventArgs e)
    {
        this.returnBreaks.DocumentOrCaretChanged();
    }

    private void OnTextChangedForBreaks(object? sender, EventArgs e)
    {
        this.returnBreaks.DocumentOrCaretChanged();
    }

    private void OnCaretMovedForBreaks(object? sender, EventArgs e)
    {
        this.returnBreaks.DocumentOrCaretChanged();
    }

    private void OnEditorScrolledClearHover(object? sender, EventArgs e)
    {
        ClearReferenceHover();
    }

    private void OnEditorPointerMovedForReferenceClick(object? sender, PointerEventArgs e)
    {
        var click = this.pendingReferenceClick;
        // 16 is a squared distance, so a move of more than 4 units cancels the pending click. A
        // move of (3,3) gives 18 and cancels it, while (2,3) gives 13 and keeps it.
        if (click is not null && DistanceSquared(click.Position, e.GetPosition(this.Editor)) > 16d)
        {
            this.pendingReferenceClick = null;
        }
    }

    private void OnEditorDocumentChangedClearHover(object? sender, EventArgs e)
    {
        ClearReferenceHover();
    }

    private void OnEditorKeyDownCloseReferencePopup(object? sender, KeyEventArgs e)
    {
        // The key is handled only when the popup is open, so Escape reaches other handlers
        // otherwise.
        if (e.Key == Key.Escape && this.ReferencePopup.IsOpen)
        {
            this.ReferencePopup.IsOpen = false;
            e.Handled = true;
        }
    }

    private void OnReferenceDecorationsChanged(object? sender, EventArgs e)
    {
        this.Editor.TextArea.TextView.Redraw();
    }

    private void OnClosedReleaseReferences(object? sender, EventArgs e)
    {
        this.ReferencePopup.IsOpen = false;
        // Unsubscribing stops the desk from refreshing decorations on a closed window.
        this.desk.ReferencesChanged -= RefreshReferenceDecorations;
    }

    private async void OnFollowTimerTick(object? sender, EventArgs e)
    {
        // Stopping the timer first makes it one-shot, so it must be started again before the next
        // tick.
        this.followTimer.Stop();
        await FollowVisibleChapterAsync();
    }

    private void OnRollFitTick(object? sender, EventArgs e)
    {
        this.rollFit.Stop();
        RefitRoll();
    }

    private void OnEditorScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        ChapterScrolled();
    }

    private void OnRollLayoutChanged(object? sender, EventArgs e)
    {
        ScheduleRollFit();
    }

    private void OnRollSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        ScheduleRollFit();
    }

    private void OnCaretPositionChanged(object? sender, EventArgs e)
    {
        // Caret moves made while arranging, applying scroll, updating, placing the caret or with a
        // reveal pending are ignored. RevealCaretInView runs only when none of these is set.
        if (this.arranging || this.applyingScroll || this.updating)
        {
            return;
        }

        if (this.pendingReveal.HasValue || this.placingCaret)
        {
            return;
        }

        RevealCaretInView();
    }

    private void OnClosedStopTimers(object? sender, EventArgs e)
    {
        this.followTimer.Stop();
        this.rollFit.Stop();
    }

    private void FocusSpellingSuggestions()
    {
        if (!this.spellingClosed && this.SpellingTab.IsVisible && this.ToolsTabs.SelectedItem == this.SpellingTab)
        {
            // The null-forgiving operator relies on the panel containing a SuggestionList.
            this.SpellingPanel.FindControl<ListBox>("SuggestionList")!.Focus();
        }
    }

    private void PreviewTypingForBehaviour()
    {
        // Current preferences are read here, so editorPreferences must be set before this is
        // called.
        this.typing.Preview(this.editorPreferences!.Current);
    }

    private void PreviewTypingForMethod()
    {
        this.typing.Preview(this.editorPreferences!.Current);
    }

    private void OnClosedDisposeTyping(object? sender, EventArgs e)
    {
        this.typing.Dispose();
    }
}
