/*
 * Switches the chat view to a new library scope in two phases. The first phase checks the scope
 * against the source library and does nothing visible except restore the question and show an
 * error if the check fails. The second phase resets the thread, shows the passage or scope
 * summary, and then loads the conversation, recent history, reference entries and supporting
 * context. The attachment counter and the generation value are read before and after each await. A
 * newer call or a generation change makes this call quit without touching the UI.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class SelectionChatView : UserControl
{
    private async Task SetScopeAsync(LocalAgentScope selectedScope, LocalPassageContext? passage, string action, ILocalLibrary sourceLibrary, bool preserveQuestion, bool focusComposer)
    {
        // Focus is captured now, so that later the composer is focused only if the user has not
        // moved focus during the awaits.
        var focusManager = TopLevel.GetTopLevel(this)?.FocusManager;
        var focused = focusManager?.GetFocusedElement();
        var question = QuestionText.Text;
        // Each call takes a new attempt number, so only the latest call can report a validation
        // error.
        var attempt = ++attachment;
        var startGeneration = generation;
        try
        {
            selectedScope.Validate(passage);
            if (selectedScope.LibraryId != sourceLibrary.Info.Id)
                throw new InvalidDataException("This scope belongs to another library.");
            // Each library query is capped at 15 seconds, and a timeout is handled like any other
            // failed check.
            var series = await sourceLibrary.ListSeriesAsync().WaitAsync(TimeSpan.FromSeconds(15));
            if (!series.Any(s => s.Id == selectedScope.SeriesId))
                throw new InvalidDataException("Choose an existing series.");
            if (selectedScope.BookId is Guid id)
            {
                var books = await sourceLibrary.ListBooksAsync().WaitAsync(TimeSpan.FromSeconds(15));
                if (!books.Any(b => b.Id == id && b.SeriesId == selectedScope.SeriesId))
                    throw new InvalidDataException("Choose a book in this series.");
            }
            if (passage is not null)
            {
                var chapters = await sourceLibrary.ListChaptersAsync(passage.BookId).WaitAsync(TimeSpan.FromSeconds(15));
                if (!chapters.Any(c => c.Id == passage.ChapterId))
                    throw new InvalidDataException("Choose a chapter in this book.");
            }
        }
        catch (Exception ex)
        {
            if (attempt == attachment && startGeneration == generation)
            {
                ClearScope();
                QuestionText.Text = question;
                // Passages longer than 120000 characters get a length message instead of the
                // exception text.
                StatusText.Text = passage?.Length > 120000
                    ? L10n.T("This request is too long. Select a shorter passage or shorten your question.")
                    : L10n.Error(ex).ToString();
            }
            return;
        }
        // A call that succeeded but was overtaken by a newer one or by a generation change is
        // dropped here.
        if (attempt != attachment || startGeneration != generation) return;

        LocalAgentConversation? kept = null;
        // The open conversation is kept only if it comes from the same library and series and is
        // not tied to a different book. A conversation with no book counts as series-wide and is
        // always kept.
        if (library == sourceLibrary
            && conversation?.Scope.SeriesId == selectedScope.SeriesId
            && (conversation!.Scope.BookId is null || conversation.Scope.BookId == selectedScope.BookId))
            kept = conversation;

        Cancel();
        preparingScope = false;
        ResetThreadUi();
        // The generation is read after Cancel and the reset, and later steps compare against this
        // value.
        var loadGeneration = generation;
        // The connection check starts here and is awaited only at the end, so it runs alongside
        // the history load.
        var connection = CheckConnectionAsync(false);
        loadingHistory = true;
        library = sourceLibrary;
        context = passage;
        scope = selectedScope;
        conversation = null;
        history = Array.Empty<LocalAgentTurn>();
        earlier = null;
        historyError = null;
        RenderConversation();
        changing = true;
        ActionPicker.SelectedItem = Actions.Single(a => a.Action == action);
        changing = false;
        // Request tools appear only for actions starting with "update-". Tools and passage card
        // start collapsed only for "ask".
        RequestTools.IsVisible = action.StartsWith("update-", StringComparison.Ordinal);
        RequestTools.IsExpanded = action != "ask";
        PassageCard.IsExpanded = action != "ask";
        ScopeSummary.IsVisible = passage is null;
        if (passage is not null)
        {
            ShowPassage(passage);
        }
        else
        {
            PassageCard.IsVisible = true;
            PassageText.Text = "";
            ScopeText.IsVisible = false;
        }
        ReplyText.Text = StatusText.Text = "";
        PendingTurn.IsVisible = false;
        QuestionText.Text = preserveQuestion ? question ?? "" : DefaultQuestion(action);
        UpdateAvailability();
        if (focusComposer && focused == focusManager?.GetFocusedElement())
            QuestionText.Focus();

        try
        {
            // The entries query starts before the conversation lookup so the two run concurrently.
            var entriesTask = sourceLibrary.ListBibleEntriesAsync(selectedScope.SeriesId);
            if (sourceLibrary is ILocalConversationLibrary conversations)
            {
                var existing = await conversations.ListAgentConversationsAsync(selectedScope.SeriesId, selectedScope.BookId).WaitAsync(TimeSpan.FromSeconds(15));
                if (loadGeneration != generation) return;
                // The kept conversation wins. Otherwise the first unarchived conversation for the
                // exact same book is used, and a new one is created if none exists.
                conversation = kept
                    ?? existing.FirstOrDefault(c => !c.Archived && c.Scope.BookId == selectedScope.BookId)
                    ?? await conversations.CreateAgentConversationAsync(selectedScope, L10n.T("New chat"));
            }
            if (loadGeneration != generation) return;
            await ReadRecentAsync(false);
            // A history read error stops the remaining loading steps.
            if (loadGeneration != generation || historyError != null) return;
            RetainedProposals.IsVisible = false;
            var entries = await entriesTask.WaitAsync(TimeSpan.FromSeconds(15));
            if (loadGeneration != generation) return;
            references = entries;
            await supportingContext.OpenAsync(sourceLibrary, selectedScope.SeriesId, null).WaitAsync(TimeSpan.FromSeconds(15));
            ContextControlsHost.Content = supportingContext;
            FilterTargets();
            await RefreshScopeLabelAsync();
            await connection;
        }
        catch (Exception ex)
        {
            // Any pending supporting-context read is cancelled even if the call was overtaken, but
            // the error is shown only if the generation still matches.
            supportingContext.CancelPendingRead();
            if (loadGeneration == generation)
            {
                loadingHistory = false;
                historyError = L10n.Error(ex).ToString();
                StatusText.Text = historyError;
                UpdateAvailability();
            }
        }
    }
}
