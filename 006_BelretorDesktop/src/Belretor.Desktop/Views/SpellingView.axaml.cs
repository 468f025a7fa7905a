/*
 * A spelling-review panel that never edits the draft itself: the host pushes state in through Show
 * and SetSuggestions, and the panel turns each button or key action into an event for the host to
 * act on. The issue last passed to Show is kept in one field, and every action handler reports
 * that issue. SetSuggestions only applies a list to that same issue, so Show must come first.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Belretor.Desktop.Spelling;

namespace Belretor.Desktop.Views;

public partial class SpellingView : UserControl
{
    public SpellingView()
    {
        InitializeComponent();
        // Enter with no modifiers anywhere in the panel finishes the review, and is marked handled
        // so nothing else processes it.
        KeyDown += OnKeyDown;
    }

    /// <summary>
    /// Compared with != against incoming issues in Show and SetSuggestions to spot a change of
    /// issue or a stale suggestion list.
    /// </summary>
    private SpellingIssue? issue;

    public event Action<SpellingIssue, string>? ReplaceRequested;
    public event Action<SpellingIssue, bool>? IgnoreRequested;
    public event Action<SpellingIssue>? LearnRequested;
    public event Action<int>? NavigateRequested;
    public event Action? RunRequested, DoneRequested, SettingsRequested;

    public void Show(SpellingIssue? current, int index, int total, bool checking, bool needsRerun, bool live)
    {
        // Suggestions are cleared only on a change of issue, so repeated Show calls for the same
        // issue keep the loaded list and selection.
        if (issue != current)
        {
            SuggestionList.ItemsSource = Array.Empty<string>();
            SuggestionList.SelectedIndex = -1;
        }
        issue = current;
        SpellingWord.Text = current?.Word ?? "";
        // Checking takes priority over an issue, which takes priority over the rerun message;
        // index is zero-based, so index 2 with total 5 reads "Word 3 of 5".
        SpellingStatus.Text = checking ? Localization.L10n.T("Checking spelling…")
            : current is not null ? Localization.L10n.F("Word {0} of {1}", index + 1, total)
            : needsRerun ? Localization.L10n.T("Run again to check new writing.")
            : Localization.L10n.T("No spelling issues found.");
        IgnoreWordButton.IsEnabled = IgnoreAllButton.IsEnabled = LearnWordButton.IsEnabled = current is not null && !checking;
        // Navigation needs at least two issues and does not depend on an issue being shown.
        PreviousWordButton.IsEnabled = NextWordButton.IsEnabled = total > 1 && !checking;
        ReplaceWordButton.IsEnabled = current is not null && !checking && SuggestionList.SelectedItem is string;
        RunSpellingButton.IsEnabled = !checking;
        SpellingRerunNotice.IsVisible = needsRerun;
        SpellingLiveNotice.IsVisible = live;
    }

    public void SetSuggestions(SpellingIssue target, IReadOnlyList<string> suggestions)
    {
        // A list that arrives after the panel has moved to another issue is dropped.
        if (issue != target) return;
        SuggestionList.ItemsSource = suggestions;
        // Preselecting the first suggestion makes Replace usable at once; an empty list leaves no
        // selection, so Replace stays disabled.
        SuggestionList.SelectedIndex = suggestions.Count > 0 ? 0 : -1;
    }

    public void SetError() => SpellingStatus.Text = Localization.L10n.T("Spelling could not be checked. Your draft is unchanged. Try again.");

    private void FocusReview()
    {
        if (issue is null) { DoneSpellingButton.Focus(); return; }
        // With no issue left, focus goes to Done; if the suggestion list cannot take focus, Run
        // gets it instead.
        if (!SuggestionList.Focus()) RunSpellingButton.Focus();
    }

    private void Suggestion_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Guards against the handler running while ReplaceWordButton is still null.
        if (ReplaceWordButton is not null)
            ReplaceWordButton.IsEnabled = issue is not null && SuggestionList.SelectedItem is string;
    }

    private void Replace_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (issue is null || SuggestionList.SelectedItem is not string replacement) return;
        ReplaceRequested?.Invoke(issue, replacement);
        FocusReview();
    }
    /// <summary>
    /// Ignore passes false and IgnoreAll passes true on the same event.
    /// </summary>
    private void Ignore_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { if (issue is not null) { IgnoreRequested?.Invoke(issue, false); FocusReview(); } }
    private void IgnoreAll_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { if (issue is not null) { IgnoreRequested?.Invoke(issue, true); FocusReview(); } }
    private void Learn_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { if (issue is not null) { LearnRequested?.Invoke(issue); FocusReview(); } }
    /// <summary>
    /// Previous and Next send relative steps of -1 and +1.
    /// </summary>
    private void Previous_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => NavigateRequested?.Invoke(-1);
    private void Next_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => NavigateRequested?.Invoke(1);
    private void Run_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => RunRequested?.Invoke();
    private void Done_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => DoneRequested?.Invoke();
    private void Settings_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SettingsRequested?.Invoke();

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
        {
            e.Handled = true;
            DoneRequested?.Invoke();
        }
    }
}
