/*
 * Manages the conversation threads of a selection chat panel for the current scope: it lists past
 * conversations, loads recent or earlier turns, and starts a fresh thread. Each async method
 * records the shared generation counter before awaiting and drops its UI updates if the counter
 * has moved, so a newer operation wins over a stale one. History reads share one cancellation
 * source stored in historyRead. SwitchConversationAsync increments generation and cancels that
 * source so an in-flight read cannot overwrite the new thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

using System.Threading;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

using Belretor.Core.Library;
using Belretor.Desktop.Localization;
using Belretor.Domain;

namespace Belretor.Desktop.Views;

public partial class SelectionChatView : UserControl
{
    /// <summary>
    /// Fetches the series' conversations, keeps only those whose Scope equals the current scope,
    /// and toggles the history list, so a second click hides it after refetching.
    /// </summary>
    async void OpenChatMenu(object? sender, RoutedEventArgs e)
    {
        ChatMenuButton.Flyout?.Hide();
        if (library is not ILocalConversationLibrary conversations || scope is not { } source) return;
        long bound = generation;
        try
        {
            var fetched = await conversations.ListAgentConversationsAsync(source.SeriesId).WaitAsync(TimeSpan.FromSeconds(15));
            var items = fetched.Where(c => c.Scope == source).ToArray();
            // If generation moved during the fetch, the results belong to an older state and are
            // discarded.
            if (bound != generation) return;
            ConversationHistory.ItemsSource = items.Select(c => new ConversationChoice(c)).ToArray();
            ConversationHistory.IsVisible = !ConversationHistory.IsVisible;
            if (ConversationHistory.IsVisible) ConversationHistory.Focus();
        }
        catch (Exception ex)
        {
            if (bound == generation) StatusText.Text = L10n.Error(ex).ToString();
        }
    }

    /// <summary>
    /// With loadEarlier and a cursor, fetches up to 20 turns before the cursor and merges them
    /// ahead of the loaded history; otherwise reloads the recent turns for the scope's book.
    /// </summary>
    async Task ReadRecentAsync(bool loadEarlier)
    {
        if (library is not { } store || scope is not { } boundScope) return;
        // Cancels any earlier read so that only one history load is live at a time.
        historyRead?.Cancel();
        var read = new CancellationTokenSource();
        try
        {
            historyRead = read;
            long bound = generation;
            var conversationId = conversation?.Id;
            if (historyError is not null) StatusText.Text = "";
            loadingHistory = true;
            historyError = null;
            UpdateAvailability();
            try
            {
                IReadOnlyList<LocalAgentTurn> turns;
                if (loadEarlier && earlier is { } cursor && store is ILocalConversationLibrary conversations &&
                    conversationId is { } id)
                {
                    var page = await conversations.ListAgentTurnsPageAsync(id, 20, cursor, read.Token)
                        .WaitAsync(TimeSpan.FromSeconds(15), read.Token);
                    if (bound != generation || read.IsCancellationRequested) return;
                    earlier = page.Before;
                    // Page turns A,B followed by history B,C yields A,B,C; DistinctBy keeps the
                    // first occurrence, so the page's copy of B is kept.
                    turns = page.Turns.Concat(history).DistinctBy(t => t.Id).ToArray();
                }
                else
                {
                    turns = await ReadRecentAsync(store, boundScope.BookId, read.Token)
                        .WaitAsync(TimeSpan.FromSeconds(15), read.Token);
                }
                // The result is also dropped if the library instance or the active conversation
                // changed while the read was awaited.
                if (bound != generation || read.IsCancellationRequested || store != library ||
                    conversation?.Id != conversationId) return;
                history = turns;
                EarlierButton.IsVisible = earlier is not null;
                await RefreshDurableProposalsAsync().WaitAsync(TimeSpan.FromSeconds(15), read.Token);
                if (bound != generation || read.IsCancellationRequested) return;
                RenderConversation();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (bound == generation)
                {
                    historyError = L10n.Error(ex).ToString();
                    StatusText.Text = historyError;
                    // Cancelling and bumping generation makes every other pending operation bound
                    // to the old generation skip its UI updates.
                    read.Cancel();
                    generation++;
                }
            }
            finally
            {
                // Only the read that still owns historyRead clears the loading state, so a newer
                // read that replaced it keeps its flag set.
                if (historyRead == read)
                {
                    historyRead = null;
                    loadingHistory = false;
                    UpdateAvailability();
                }
            }
        }
        finally
        {
            read.Dispose();
        }
    }

    /// <summary>
    /// With archive set, archives the current conversation at its known revision before creating a
    /// new "New chat" thread; changingThread blocks re-entry while a switch is running.
    /// </summary>
    async Task SwitchConversationAsync(bool archive)
    {
        rememberedBookEdit = null;
        if (library is not ILocalConversationLibrary conversations || scope is not { } boundScope || changingThread) return;
        var store = library;
        // Incrementing generation first invalidates in-flight list and history results before
        // anything is awaited.
        generation++;
        preparingScope = false;
        long bound = generation;
        historyRead?.Cancel();
        historyRead = null;
        loadingHistory = false;
        changingThread = true;
        UpdateAvailability();
        try
        {
            await StopRequestAsync();
            if (bound != generation || store != library) return;
            if (archive && conversation is { } current)
                await conversations.ArchiveAgentConversationAsync(current.Id, current.Revision, CancellationToken.None);
            var created = await conversations.CreateAgentConversationAsync(boundScope, L10n.T("New chat"));
            if (bound != generation || store != library) return;
            conversation = created;
            history = Array.Empty<LocalAgentTurn>();
            earlier = null;
            historyError = null;
            ResetThreadUi();
            QuestionText.Text = StatusText.Text = "";
            PendingTurn.IsVisible = false;
            await RefreshDurableProposalsAsync();
            if (bound != generation) return;
            RenderConversation();
            EarlierButton.IsVisible = false;
            clearConfirmation = false;
            ClearConfirmation.IsVisible = false;
            QuestionText.Focus();
        }
        catch (Exception ex)
        {
            if (bound == generation) StatusText.Text = L10n.Error(ex).ToString();
        }
        finally
        {
            // The busy flag is reset only while this switch is still the current generation.
            if (bound == generation)
            {
                changingThread = false;
                UpdateAvailability();
            }
        }
    }
}
