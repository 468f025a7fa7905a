/*
 * Decides whether a question asked about a book selection is handled in this view or handed back
 * as an ordinary chat request. It looks up the book, then either builds a chained edit from
 * earlier questions or asks the RouteRequest delegate for a route kind. After each await, the
 * routing result is dropped if the view's state has moved on. Whole-book edit and analysis routes
 * are stored as prepared state and fall through. Other selections get a route card.
 */
using Avalonia.Controls;
using Belretor.Core.Library;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class SelectionChatView : UserControl
{
    /// <summary>
    /// Routes a question about a book selection before it becomes an ordinary chat request.
    /// Returns true when the question was handled here, false when the caller should continue.
    /// </summary>
    private async Task<bool> TryRouteBookRequestAsync(LocalAgentScope selected, string question, CapturedChatSettings settings)
    {
        var currentLibrary = library;
        // With no library or no book id on the scope there is nothing to route, so false sends the
        // question down the normal chat path.
        if (currentLibrary is null || selected.BookId is not { } id)
            return false;
        // These snapshots are taken before the first await, and IsStillCurrent compares the live
        // fields against them.
        var routeGeneration = generation;
        var conversationId = conversation?.Id;
        var books = await currentLibrary.ListBooksAsync(default);
        var book = books.FirstOrDefault(candidate => candidate.Id == id);
        if (book is null)
        {
            StatusText.Text = L10n.T("Choose a book in this series.");
            // Returning true consumes the question; the only visible result is this status
            // message.
            return true;
        }

        if (routeGeneration != generation || !ReferenceEquals(currentLibrary, library))
            return true;

        // The question of the last completed turn is the first base for a chained edit, and
        // rememberedBookEdit is tried only if composing from it fails.
        var lastQuestion = history.LastOrDefault(turn => turn.State == "complete")?.Question;
        ChatRequestRoute route;
        if (BookChapterEdits.TryCompose(question, lastQuestion, out var instruction) || BookChapterEdits.TryCompose(question, rememberedBookEdit, out instruction))
        {
            rememberedBookEdit = instruction;
            route = new ChatRequestRoute("edit", question, id) { EditInstruction = instruction };
        }
        else
        {
            if (RouteRequest is null)
                return false;
            using (var routeCancellation = new CancellationTokenSource())
            {
                routing = routeCancellation;
                UpdateAvailability();
                try
                {
                    route = await RouteRequest(question, book, settings.Agent, settings.Path, routeCancellation.Token);
                    if (routeCancellation.IsCancellationRequested || !IsStillCurrent())
                        return true;
                    if (route.Kind == "edit")
                        route = route with { EditInstruction = question };
                    route.Validate(question, id);
                }
                finally
                {
                    // The field is cleared only if no newer routing request has replaced this
                    // token source.
                    if (ReferenceEquals(routing, routeCancellation))
                        routing = null;
                }
            }
        }

        if (!IsStillCurrent())
            return true;
        // A discussion route falls back to ordinary chat.
        if (route.Kind == "discussion")
            return false;
        if (route.Kind == "pulse")
        {
            await ShowPulseResultAsync(book, question);
            return true;
        }
        if (route.Kind == "clarify")
        {
            await PostRailNoticeAsync(question, L10n.T("Would you like a book review, character extraction, lore, or Pulse?"));
            return true;
        }
        if (route.Kind == "edit")
        {
            preparedBookEdit = (route.EditInstruction ?? question, question);
            if (selected.Kind == "book")
                return false;
            ShowRouteCard(book, route, currentLibrary, conversationId, routeGeneration, settings);
            return true;
        }
        // A point-of-view lens or a cutoff book narrows the context, so a whole-book analysis is
        // refused until the context is changed.
        if (settings.Lens.HasPov || settings.Lens.CutoffBookId.HasValue)
        {
            StatusText.Text = L10n.T("A whole-book analysis needs the whole book context. Choose your context before running it.");
            ShowCurrentContextCard();
            return true;
        }
        // Structural intent on a book is prepared above the composer and only fires once accepted.
        if (selected.Kind == "book")
        {
            preparedAnalysis = (route.Kind, question);
            return false;
        }
        ShowRouteCard(book, route, currentLibrary, conversationId, routeGeneration, settings);
        return true;

        // This returns true only if generation, library, scope, conversation and composer text all
        // still match the values captured before routing began.
        bool IsStillCurrent()
            => routeGeneration == generation
               && ReferenceEquals(currentLibrary, library)
               && scope == selected
               && conversation?.Id == conversationId
               && QuestionText.Text == question;
    }
}
