/*
 * Handles the review of continuity proposals in the Continuity view. It approves an edited
 * proposal, checks whether a card may still act, routes to a proposal's chapter or continuity
 * area, reloads after a decision, and lets the author pick novels for Timeline suggestions. Most
 * actions compare the library, series and area captured for a card against the view's current
 * fields, and ask the host whether it still owns the library. These checks are repeated after
 * awaits, since the author may switch context while an await is pending.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Belretor.Desktop.Views;

public partial class ContinuityView : UserControl
{
    // Saves the author's edits to a proposal and approves it, provided the
    // proposal's source chapter is still the one it was made from.
    private async Task ApproveEditedProposalAsync(LocalContinuityProposal proposal, ILocalLibrary? proposalLibrary,
        Guid? proposalSeries, string proposalArea, ILocalContinuityLibrary proposalStore, Border card,
        TextBox title, TextBox aliases, TextBox body, TextBox when, NumericUpDown? position,
        LocalTimelineEvent? proposedEvent, LocalReferenceSource? proposedSource)
    {
        // The source draft is prepared first so its saved state is what gets hash-checked; a false
        // result aborts with an exception rather than a silent return.
        if (PrepareProposalSource is not null && !await PrepareProposalSource())
            throw new InvalidDataException("The source draft changed or cannot be saved. Request a fresh proposal.");
        // Returns quietly if the view now shows another library, series or area, the host disowns
        // the library, or this proposal's draft is gone or tied to a different card.
        if (library != proposalLibrary || seriesId != proposalSeries || area != proposalArea ||
            proposalLibrary is null || OwnsLibrary?.Invoke(proposalLibrary) == false ||
            !proposalDrafts.TryGetValue(proposal.Id, out var openDraft) || openDraft.Card != card)
            return;
        // Only proposals tied to a chapter are checked; a different content hash means the
        // proposal came from text that has since changed.
        if (proposal.ChapterId is Guid chapterId &&
            (await proposalLibrary.ReadChapterAsync(chapterId)).ContentHash != proposal.SourceHash)
            throw new InvalidDataException("The source draft changed or cannot be saved. Request a fresh proposal.");
        // The same checks run again because reading the chapter awaited, and the context or open
        // draft may have changed meanwhile.
        if (library != proposalLibrary || seriesId != proposalSeries || area != proposalArea ||
            OwnsLibrary?.Invoke(proposalLibrary) == false ||
            !proposalDrafts.TryGetValue(proposal.Id, out openDraft) || openDraft.Card != card)
            return;
        // The body is rebuilt by kind. A timeline event is reserialised with the edited title,
        // notes and when. A reference source gets only its note replaced. Anything else takes the
        // body text as is. The position box is one-based, so 3 stores SortOrder 2, and an empty
        // box falls back to its maximum.
        var staged = proposal with
        {
            Title = title.Text ?? "",
            Aliases = aliases.Text ?? "",
            Body = proposedEvent is not null
                ? JsonSerializer.Serialize(proposedEvent with
                {
                    Title = title.Text ?? "",
                    Notes = body.Text ?? "",
                    When = when.Text ?? "",
                    SortOrder = position is not null ? (int)(position.Value ?? position.Maximum) - 1 : proposedEvent.SortOrder
                })
                : proposedSource is not null
                    ? JsonSerializer.Serialize(proposedSource with { Note = body.Text ?? "" })
                    : body.Text ?? ""
        };
        // Staging comes before the decision so the approval applies the edited text rather than
        // the proposal as first made.
        await proposalStore.StageContinuityProposalAsync(staged);
        // Only timeline-event proposals pass an explicit edit built from the staged values; other
        // kinds are decided with null.
        var edit = proposal.Kind == "timeline-event" ? new LocalReferenceEdit(staged.Title, staged.Body, staged.Aliases) : null;
        await proposalStore.DecideContinuityProposalAsync(proposal.Id, true, edit);
        // Dropping the draft means later lookups in proposalDrafts no longer match this proposal.
        proposalDrafts.Remove(proposal.Id);
        await ReloadAsync();
        Saved?.Invoke();
    }

    /// <summary>
    /// An event with an empty When shows its title, the separator and the translated "When
    /// unspecified".
    /// </summary>
    private static string TimelineEventLabel(LocalTimelineEvent existing) =>
        existing.Title + " · " + (existing.When.Length == 0 ? L10n.T("When unspecified") : existing.When);

    private static string ReferenceContextText(string before) =>
        L10n.T("Reference context") + ":\n" + before;

    private static bool IsSourceChapter(LocalChapterSummary chapter, Guid sourceChapter) => chapter.Id == sourceChapter;

    // Whether a proposal card still belongs to the open library, series and area.
    private bool CanActOnProposal(ILocalLibrary? sourceLibrary, Guid series, string sourceArea, ProposalReviewCard card)
    {
        // The card must still be among ProposalCards; with no OwnsLibrary handler the card may
        // act.
        if (sourceLibrary == library && series == seriesId && sourceArea == area &&
            ProposalCards.Children.Contains(card) && sourceLibrary is not null)
            return OwnsLibrary?.Invoke(sourceLibrary) ?? true;
        return false;
    }

    private void ShowProposalProgress(ILocalLibrary? sourceLibrary, Guid series, string text)
    {
        // Progress text for a library or series the view has left is ignored.
        if (sourceLibrary == library && series == seriesId)
            Status.Text = text;
    }

    /// <summary>
    /// With no handler set, the source counts as ready.
    /// </summary>
    private Task<bool> PrepareProposalSourceAsync() =>
        PrepareProposalSource?.Invoke() ?? Task.FromResult(true);

    // Signals the host to leave Continuity and open the Chapter's Source.
    private async void OpenSource(ILocalLibrary? sourceLibrary, Guid series, Guid bookId, Guid? chapterId)
    {
        // CanLeaveAsync awaits, so the context checks run after it to catch changes made during
        // that wait.
        if (!await CanLeaveAsync() || sourceLibrary != library || series != seriesId ||
            sourceLibrary is null || OwnsLibrary?.Invoke(sourceLibrary) == false) return;
        SourceRequested?.Invoke(bookId, chapterId);
    }

    // Opens the Continuity area (timeline, characters or lore) that matches the proposal.
    private async Task OpenProposalSourceAsync(ILocalLibrary? sourceLibrary, Guid series, ProposalReviewCard card, Guid id, string kind)
    {
        if (!await CanLeaveAsync() || sourceLibrary is null || card.CanAct?.Invoke() != true) return;
        var book = (await sourceLibrary.ListSeriesAsync()).SingleOrDefault(s => s.Id == series);
        // CanAct is asked again because listing the series awaited; a missing series also ends
        // here.
        if (book is null || card.CanAct?.Invoke() != true) return;
        // "timeline-event" maps to timeline, "character" to characters, and any other kind to
        // lore.
        var destination = kind == "timeline-event" ? "timeline"
            : kind == "character" ? "characters" : "lore";
        await OpenAsync(sourceLibrary, book, destination, id);
    }

    private async Task ReloadAfterDecisionAsync(ILocalLibrary? sourceLibrary, Guid series)
    {
        // Decisions made for a library or series no longer shown cause no reload.
        if (sourceLibrary != library || series != seriesId) return;
        await ReloadAsync();
        Saved?.Invoke();
    }

    // Lets the author choose the novels that Timeline suggestions are drawn from.
    private async Task GenerateProposalsAsync()
    {
        if (!agentAvailable) return;
        var main = Avalonia.Controls.TopLevel.GetTopLevel(this) as Window;
        if (main is null) return;
        if (!await CanLeaveAsync()) return;
        // Every novel starts checked.
        var choices = books.Select(b =>
        {
            var box = new CheckBox { Content = b.Title, IsChecked = true };
            return (b, box);
        }).ToArray();
        var panel = new StackPanel { Spacing = 14, Margin = new Thickness(24) };
        panel.Children.Add(LiveTranslation.Text(new TextBlock { Text = L10n.T("Choose novels for Timeline"), FontSize = 22, FontFamily = "Georgia" }, () => L10n.T("Choose novels for Timeline")));
        panel.Children.Add(new TextBlock { Text = ContinuityAgentConnection.Text, Classes = { "muted" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        foreach (var choice in choices) panel.Children.Add(choice.box);
        // The button stays disabled when there are no novels.
        var queue = LiveTranslation.Content(new Button { Content = L10n.T("Suggest from novels…"), IsEnabled = books.Count > 0 }, () => L10n.T("Suggest from novels…"));
        panel.Children.Add(queue);
        // On Windows the content is pushed down by the dialog chrome height, matching the chrome
        // attached below.
        var dialog = new Window { Title = L10n.T("Timeline"), Width = 440, MaxHeight = 580, Content = new ScrollViewer { Content = panel, Margin = OperatingSystem.IsWindows() ? new Thickness(0, Belretor.Desktop.Appearance.WindowsWritingChrome.DialogHeight, 0, 0) : default } };
        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        if (OperatingSystem.IsWindows()) Belretor.Desktop.Appearance.WindowsWritingChrome.Attach(dialog, Belretor.Desktop.Appearance.WindowsWritingChrome.DialogHeight);
        queue.Click += (_, _) =>
        {
            var selectedBooks = choices.Where(choice => choice.box.IsChecked == true).Select(choice => choice.b).ToArray();
            // The checked novels become the dialog result; closing the window any other way yields
            // null.
            dialog.Close(selectedBooks);
        };
        // Only a non-empty selection raises the request, with the current series and the chosen
        // novel ids.
        if (await dialog.ShowDialog<LocalBook[]?>(main) is { Length: > 0 } chosen)
            TimelineAnalysisRequested?.Invoke(seriesId, chosen.Select(b => b.Id).ToArray());
    }
}
