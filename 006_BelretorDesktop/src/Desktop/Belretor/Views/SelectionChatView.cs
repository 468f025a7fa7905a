/*
 * Works out which report links in the chat history still lead to an existing book and run, and
 * handles the actions for retrying a conversation, resetting to the whole chapter and rephrasing a
 * passage. The availability refresh builds its results in a local map. It copies them into
 * availableReports only if generation and library are unchanged after its awaits, so a refresh
 * that has gone stale never overwrites newer state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using WeCantSpell.Hunspell;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;
using Belretor.Desktop.ViewModels;

namespace Belretor.Desktop.Views;

public partial class SelectionChatView
{
    async Task RefreshReportAvailabilityAsync(ILocalLibrary owner, long version)
    {
        var presence = new Dictionary<LocalAgentReportLink, bool>();
        // Books are loaded only when some turn is "complete"; otherwise the lookup below fails for
        // every link and each one is marked false.
        IReadOnlyList<LocalBook> books = history.Any(t => t.State == "complete") ? await owner.ListBooksAsync() : [];
        var booksById = books.ToDictionary(b => b.Id);
        var booksInScope = new Dictionary<Guid, IReadOnlyList<LocalBookAnalysisRun>>();
        var pulsesInScope = new Dictionary<Guid, IReadOnlyList<LocalPulseRun>>();
        foreach (var turn in history)
        foreach (var link in turn.ReportLinks ?? [])
        {
            var scope = turn.EffectiveScope;
            // A link is unavailable when its book is gone, sits in another series than the turn's
            // scope, or is not the scope's book. This check runs before the duplicate check, so a
            // later turn can turn an earlier true into false.
            if (!booksById.TryGetValue(link.BookId, out var book)
                || book.SeriesId != scope.SeriesId
                || scope.BookId != book.Id)
            {
                presence[link] = false;
                continue;
            }
            // A link already decided by an earlier turn is not queried again.
            if (presence.ContainsKey(link)) continue;
            // A link without a run id counts as available only for the kinds "review" and "pulse".
            if (link.RunId is not { } id) { presence[link] = link.Kind is "review" or "pulse"; continue; }
            if (link.Kind == "review" && owner is ILocalBookAnalysisLibrary analysis)
            {
                // Run lists are cached per book, so several links to one book cost one library
                // call.
                if (!booksInScope.TryGetValue(book.Id, out var runs))
                    booksInScope[book.Id] = runs = await analysis.ListBookAnalysisRunsAsync(book.Id);
                presence[link] = runs.Any(r => r.Id == id);
            }
            else if (link.Kind == "pulse" && owner is ILocalContinuityLibrary continuity)
            {
                if (!pulsesInScope.TryGetValue(book.Id, out var pulses))
                    pulsesInScope[book.Id] = pulses = await continuity.ListPulseRunsAsync(book.Id);
                presence[link] = pulses.Any(r => r.Id == id);
            }
            // Checked after every link because each await can let the library or generation change
            // meanwhile.
            if (version != generation || !ReferenceEquals(owner, library)) return;
        }
        if (version != generation || !ReferenceEquals(owner, library)) return;
        availableReports.Clear();
        foreach (var entry in presence) availableReports[entry.Key] = entry.Value;
    }

    public async Task RestoreRetryConversationAsync(Guid id)
    {
        // Reloads only when the id is the open conversation and no run is in progress.
        if (conversation?.Id == id && !IsRunning) await ReadRecentAsync(false);
    }

    async void ResetScene_Click(object? sender, RoutedEventArgs e)
    {
        if (IsRunning) return;
        removedSelection = CaptureSelectedPassage?.Invoke() ?? context;
        var chapter = CaptureCurrentChapter?.Invoke();
        // With no captured chapter, the current context is widened to its whole body; for a body
        // of 1200 characters this gives Start 0 and Length 1200.
        chapter ??= context is { } current ? current with { Start = 0, Length = current.Body.Length, WholeChapter = true } : null;
        // When the chapter is in the same library, series and book, the scope is swapped in place;
        // otherwise it is attached anew.
        if (chapter is not null && library is not null && scope?.LibraryId == chapter.LibraryId
            && scope.SeriesId == chapter.SeriesId && scope.BookId == chapter.BookId)
        {
            context = chapter; this.scope = LocalAgentScope.From(chapter); changing = true;
            ActionPicker.SelectedItem = Actions[0]; changing = false;
            ShowPassage(chapter);
            FilterTargets();
            UpdateAvailability();
        }
        else if (chapter is not null && library is not null)
            await AttachScopeAsync(library, LocalAgentScope.From(chapter), chapter, true, true);
        else { PassageCard.IsVisible = false; UpdateAvailability(); }
    }
    async void RephraseButton_Click(object? sender, RoutedEventArgs e)
    {
        if (!RephraseButton.IsEnabled) return;
        // An empty question is replaced by a default rephrase instruction before sending.
        if (string.IsNullOrWhiteSpace(QuestionText.Text)) QuestionText.Text = L10n.T("Rephrase the selected passage, preserving its meaning and the author's voice.");
        await SendAsync(true);
    }

    /// <summary>
    /// Checks one link on its own, with no caching and no generation check; the book has to match
    /// only the series of the source scope.
    /// </summary>
    static async Task<bool> ReportLinkAvailableAsync(LocalAgentReportLink link, LocalAgentScope source, ILocalLibrary owner)
    {
        var book = (await owner.ListBooksAsync()).SingleOrDefault(b => b.Id == link.BookId && b.SeriesId == source.SeriesId);
        if (book is null) return false;
        if (link.RunId is not { } id) return link.Kind is "review" or "pulse";
        if (link.Kind == "review" && owner is ILocalBookAnalysisLibrary analysis)
            return (await analysis.ListBookAnalysisRunsAsync(link.BookId)).Any(r => r.Id == id);
        // Any other kind, or an owner without the matching interface, gives false.
        return link.Kind == "pulse" && owner is ILocalContinuityLibrary continuity
            && (await continuity.ListPulseRunsAsync(link.BookId)).Any(r => r.Id == id);
    }
}
