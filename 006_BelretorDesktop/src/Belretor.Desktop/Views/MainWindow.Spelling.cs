/*
 * Builds the spelling context-menu items and their actions. Each item keeps the spelling scope
 * captured when the menu was built, and a click acts only if that scope still equals
 * CurrentSpellingScope.
 */
using Avalonia.Controls;
using Belretor.Desktop.Localization;
using Belretor.Desktop.Spelling;

namespace Belretor.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// A menu becomes stale when the scope changes or spelling has been closed.
    /// </summary>
    private bool SpellingMenuStillCurrent((Guid?, Guid?) scope) =>
        scope == CurrentSpellingScope && !spellingClosed;

    private void AddSpellingMenuItem(List<Control> items, (Guid?, Guid?) scope, string label, Action action)
    {
        // Items are disabled while the desk is busy, has a conflict, or the editor is read-only.
        var item = new MenuItem
        {
            Header = L10n.T(label),
            IsEnabled = !desk.Busy && !desk.HasConflict && !Editor.IsReadOnly,
        };
        item.Click += (_, _) =>
        {
            // The menu closes on every click, even when a stale action is skipped.
            selectionMenu.Close();
            if (SpellingMenuStillCurrent(scope))
                action();
        };
        items.Add(item);
    }

    /// <summary>
    /// The range is half-open: Start 4 and Length 3 cover offsets 4, 5 and 6, but not 7.
    /// </summary>
    private static bool IssueCovers(SpellingIssue issue, int offset) =>
        offset >= issue.Start && offset < issue.Start + issue.Length;

    private bool IssueCoversLineOffset(SpellingIssue issue, int offset)
    {
        // This turns a document offset into a line-relative one. With a line starting at 100,
        // offset 104 gives 4. The clamp only bounds the line lookup.
        var local = offset - Editor.Document.GetLineByOffset(Math.Clamp(offset, 0, Editor.Document.TextLength)).Offset;
        return local >= issue.Start && local < issue.Start + issue.Length;
    }

    private void IgnoreSpellingIssue(SpellingIssue issue, bool always) => spellingSession.Ignore(issue, always);

    private void LearnIssueWord(SpellingIssue issue)
    {
        // A word is learned only if the issue still matches the current editor text.
        if (spellingSession.IsCurrent(issue, Editor.Text))
            LearnSpelling(issue.Word);
    }

    private static bool IsPersonalWord(string word, SpellingIssue personal) =>
        string.Equals(SpellingWords.Key(word), SpellingWords.Key(personal.Word), StringComparison.OrdinalIgnoreCase);

    private void ForgetPersonalWord(SpellingIssue personal) =>
        spellingSettings.Run(() => personalWords.Remove(personal.Word));

    private MenuItem SuggestionMenuItem(SpellingIssue issue, (Guid?, Guid?) scope, string word)
    {
        var item = new MenuItem {Header = word};
        item.Click += (_, _) =>
        {
            selectionMenu.Close();
            // Only the scope is checked here, not spellingClosed.
            if (scope == CurrentSpellingScope)
                ReplaceSpelling(issue, word, true);
        };
        return item;
    }

    private IReadOnlyList<string> SpellingSuggestions(string language, SpellingIssue issue) =>
        spellingEngine.Suggest(language, issue.Word);
}
