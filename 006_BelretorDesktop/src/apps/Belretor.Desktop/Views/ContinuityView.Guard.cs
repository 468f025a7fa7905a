/*
 * Keeps the continuity view's controls in step with background work: GuardAsync disables editing
 * around an async action and shows any failure in Status, LoadChapterChoicesAsync fills a chapter
 * picker for the chosen book, and RefreshAfterEditAsync reloads or partly refreshes after an edit.
 * The loading methods capture a view-owner check before awaiting and stop once it returns false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class ContinuityView
{
    /// <summary>Locks the editing surface while <paramref name="action"/> runs; a second call while busy is ignored.</summary>
    private async Task GuardAsync(Func<Task> action)
    {
        // The busy flag is the only reentrancy guard; a call made while another action runs
        // returns at once, without running or queuing its action.
        if (busy) return;
        busy = true;
        SaveButton.IsEnabled = NewButton.IsEnabled = Entries.IsEnabled = ConfirmSourceButton.IsEnabled =
            ContinuityCharactersButton.IsEnabled = ContinuityLoreButton.IsEnabled = ContinuityTimelineButton.IsEnabled = false;
        foreach (var control in new Control[]
                 {
                     ContextApprovalPanel, Kind, EntryTitle, Aliases, When, Notes, EventLinks, SourceBook,
                     SourceChapter, SourceNote, SourceQuote, Search, ProposalCards, ExtractedEvidenceCards
                 })
            control.IsEnabled = false;

        try
        {
            await action();
        }
        catch (Exception error)
        {
            // Errors are not rethrown; they end here as status text.
            LiveTranslation.SetText(Status, () => L10n.Error(error).ToString());
        }
        finally
        {
            busy = false;
            SaveButton.IsEnabled = NewButton.IsEnabled = Entries.IsEnabled = ConfirmSourceButton.IsEnabled =
                ContinuityCharactersButton.IsEnabled = ContinuityLoreButton.IsEnabled = ContinuityTimelineButton.IsEnabled = true;
            foreach (var control in new Control[]
                     {
                         ContextApprovalPanel, EntryTitle, Aliases, When, Notes, EventLinks, SourceBook,
                         SourceNote, SourceQuote, Search, ProposalCards, ExtractedEvidenceCards
                     })
                control.IsEnabled = true;
            // Kind and SourceChapter are left out of the list above: Kind is editable only in the
            // "lore" area, and SourceChapter only while a source book is selected.
            Kind.IsEnabled = area == "lore";
            SourceChapter.IsEnabled = SelectedBook(SourceBook).HasValue;
        }
    }

    private async Task LoadChapterChoicesAsync(ComboBox bookPicker, ComboBox chapterPicker)
    {
        var viewOwner = CaptureViewOwner();
        var selected = SelectedBook(bookPicker);
        IReadOnlyList<LocalChapterSummary> chapters = library == null || selected is not Guid bookId
            ? []
            : await library.ListChaptersAsync(bookId);
        // Drops the result if the owner check fails or another book was picked during the await,
        // so a slower earlier load cannot overwrite a newer list.
        if (!viewOwner() || SelectedBook(bookPicker) != selected) return;

        // The null-id choice stands for the whole book; chapters with SortOrder 2 and 1 follow it
        // as 1, 2. Without a library or book only this choice remains.
        chapterPicker.ItemsSource = new[] { new SourceChoice(null, "Whole book") }
            .Concat(chapters
                .OrderBy(c => c.SortOrder)
                .Select(c => new SourceChoice(c.Id, c.Title)))
            .ToArray();
        chapterPicker.SelectedIndex = 0;
        chapterPicker.IsEnabled = selected != null;
    }

    /// <summary>
    /// Without pending edits the whole view reloads, keeping the current entry or event selected;
    /// otherwise only the timeline and the review panels are refreshed.
    /// </summary>
    private async Task RefreshAfterEditAsync()
    {
        if (!Dirty)
        {
            // Passing the current entry or event id keeps it selected after the reload.
            await ReloadAsync(reference?.Id ?? timelineEvent?.Id);
            return;
        }

        var viewOwner = CaptureViewOwner();
        if (continuity != null)
        {
            var timeline = await continuity.ListTimelineEventsAsync(seriesId);
            if (!viewOwner()) return;
            // Ties on SortOrder are broken by Id, so the order is stable.
            events = timeline
                .OrderBy(e => e.SortOrder)
                .ThenBy(e => e.Id)
                .ToArray();
        }

        // After each render the owner check runs again, so later panels are not drawn once it
        // fails.
        await RenderProposalsAsync();
        if (!viewOwner()) return;
        await RenderTimelineRunsAsync();
        if (!viewOwner()) return;
        await RenderKnowledgeAsync();
    }
}
