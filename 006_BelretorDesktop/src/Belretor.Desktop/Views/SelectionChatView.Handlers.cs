/*
 * Event handlers for the selection chat view. They pass reference and source clicks out through
 * the view's events, refresh the question and queue decision as the user acts, and tie preference
 * updates to the view's time in the visual tree. A generation snapshot lets asynchronous work tell
 * whether the library, conversation and version it began with are still current.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;

namespace Belretor.Desktop.Views;

public partial class SelectionChatView : UserControl
{
    private static readonly Choice[] Actions =
    [
        new("ask", "Ask Belretor"),
        new("extract-character", "Extract Character…"),
        new("update-character", "Update Character…"),
        new("extract-place", "Extract Location…"),
        new("extract-event", "Extract Event…"),
        new("extract-lore", "Extract Lore…"),
        new("update-lore", "Update Lore…")
    ];

    private void ShowCurrentPassage()
    {
        if (context is not null) ShowPassage(context);
    }
    private void ReferenceClicked(Guid id, string kind)
    {
        // The series id comes from the scope, so references are dropped while no scope is set.
        if (scope is not null) ReferenceRequested?.Invoke(scope.SeriesId, id, kind);
    }
    private void PassageSourceRequested(Guid book, Guid? chapter) => SourceRequested?.Invoke(book, chapter);
    private async void QueueDecisionCommitted()
    {
        await RefreshQueueDecisionAsync();
    }
    private void SubmitFromComposer()
    {
        // Submission goes through Send_Click only when the button is enabled, so the same guards
        // apply as for a click.
        if (SendButton.IsEnabled) Send_Click(this, new RoutedEventArgs());
    }
    private void PassageGotFocus(object? sender, Avalonia.Input.FocusChangedEventArgs e) => RefreshSelectedPassage();
    private void EditorPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == TextBox.TextProperty) QuestionChanged();
    }
    private void StatusTextPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == TextBlock.TextProperty)
            StatusText.IsVisible = !string.IsNullOrWhiteSpace(StatusText.Text);
    }
    private void ViewAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Removing before adding keeps a single subscription if the view is attached more than
        // once.
        preferences.Changed -= RefreshModel;
        preferences.Changed += RefreshModel;
        Translate();
    }

    private void ViewDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        preferences.Changed -= RefreshModel;
    }

    private struct ApplyGeneration { public long version; public Belretor.Core.Library.ILocalLibrary? sourceLibrary; public Guid? threadId; }

    /// <summary>
    /// A snapshot taken at version 3 is stale once generation reaches 4, or once the library
    /// instance or conversation id changes.
    /// </summary>
    private bool Current(ref ApplyGeneration apply)
        => apply.version == generation && ReferenceEquals(apply.sourceLibrary, library)
        && apply.threadId == conversation?.Id;

    private void FocusQuestion()
    {
        if (IsEffectivelyVisible) QuestionText.Focus();
    }

    /// <summary>
    /// Clearing needs confirmation, so this only moves focus to the confirm button.
    /// </summary>
    private void Clear_Click(object? sender, RoutedEventArgs e) => ConfirmClearButton.Focus();
}
