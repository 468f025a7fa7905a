/*
 * Defines private helper types nested in the partial chat view: a menu choice with a translated
 * label, a snapshot of chat settings, a pending route bundling book, library, conversation,
 * generation and settings, the mutable state of one active agent request, and a conversation list
 * entry that can refresh its localized text.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Belretor.Core.Library;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Localization;
namespace Belretor.Desktop.Views;
public partial class SelectionChatView : UserControl
{
    private sealed record Choice(string Action, string Source)
    {
        /// <summary>
        /// Only Source is passed through the translator; Action stays as given, so the shown label
        /// follows the current language.
        /// </summary>
        public override string ToString() => L10n.T(Source);
    }
    private sealed record CapturedChatSettings(string Preferences, string SeriesGuidance, string Model,
        AgentHarness Agent, string Path, LocalKnowledgeLens Lens);
    private sealed record PendingRoute(
        ChatRequestRoute Route,
        LocalBook Book,
        ILocalLibrary Library,
        Guid? Conversation,
        long Generation,
        CapturedChatSettings Settings);
    private sealed class ActiveRequest(
        ILocalAgentLibrary store, LocalAgentTurn turn, CancellationTokenSource cancellation)
    {
        public ILocalAgentLibrary Store { get; } = store;
        public LocalAgentTurn Turn { get; set; } = turn;
        public CancellationTokenSource Cancellation { get; } = cancellation;
        /// <summary>
        /// Continuations on Stored run asynchronously, not inline on the thread that completes it.
        /// </summary>
        public TaskCompletionSource<bool> Stored { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        public bool Terminal { get; set; }
        /// <summary>
        /// Initial and maximum count are both 1, so at most one caller holds it at a time.
        /// </summary>
        public SemaphoreSlim Settlement { get; } = new(1, 1);
    }
    private sealed record ConversationChoice(LocalAgentConversation Conversation) : INotifyPropertyChanged
    {
        public string Title => Conversation.Title;
        public string Details => L10n.F("{0:g} · {1}",
            Conversation.CreatedAt.LocalDateTime,
            L10n.T(Conversation.Archived ? "Archived" : "Active chat"));
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Only Details contains localized text; Title comes straight from the conversation and
        /// needs no notification.
        /// </summary>
        public void RefreshLanguage() =>
            PropertyChanged?.Invoke(this, new(nameof(Details)));
        public override string ToString() => Title + " · " + Details;
    }
}
