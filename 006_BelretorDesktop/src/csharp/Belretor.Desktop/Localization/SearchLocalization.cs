/*
 * Keeps AvaloniaEdit's search panel in the current language. Each time the panel's template is
 * applied, it finds the find box, replace box and message block by part name, records the
 * message's English text and relabels every control. Language changes and later message edits by
 * the panel run the same relabelling. Messages are matched against AvaloniaEdit's own English
 * resource strings so that match counts can be reformatted through L10n. Dispose unhooks every
 * handler, and Refresh does nothing afterwards.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.VisualTree;
using AvaloniaEdit.Search;
using Belretor.Core;
using System.Globalization;
using System.Resources;

namespace Belretor.Desktop.Localization;

internal sealed class SearchLocalization : IDisposable
{
    // AvaloniaEdit's search panel shows its own English text. Capture the source
    // string on every change, then present its translation.
    private readonly ResourceManager resources = new("AvaloniaEdit.SR", typeof(SearchPanel).Assembly);
    private readonly SearchPanel panel;
    private TextBox? find;
    private TextBox? replace;
    private TextBlock? message;
    /// <summary>
    /// Always the panel's English text and never our translation, so a language change translates
    /// again from the source.
    /// </summary>
    private string sourceMessage = "";
    /// <summary>
    /// True while this class writes message.Text, so MessageChanged ignores that write instead of
    /// taking the translation as new source text.
    /// </summary>
    private bool writingMessage;
    private bool disposed;

    public SearchLocalization(SearchPanel panel)
    {
        this.panel = panel;
        panel.TemplateApplied += TemplateApplied;
        L10n.Current.Changed += LanguageChanged;
    }

    private void TemplateApplied(object? sender, TemplateAppliedEventArgs e)
    {
        // Detaches from the previous message block before the new template's parts are looked up,
        // so an old block stops calling in.
        if (message is not null) message.PropertyChanged -= MessageChanged;
        find = e.NameScope.Find<TextBox>("PART_searchTextBox");
        replace = e.NameScope.Find<TextBox>("PART_replaceTextBox");
        message = e.NameScope.Find<TextBlock>("PART_MessageContent");
        sourceMessage = message?.Text ?? "";
        if (message is not null) message.PropertyChanged += MessageChanged;
        Refresh();
    }

    private void LanguageChanged()
    {
        // Changed may be raised off the UI thread, and controls may only be touched on it, so the
        // refresh is posted there in that case.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) Refresh();
        else Avalonia.Threading.Dispatcher.UIThread.Post(Refresh);
    }

    private void Refresh()
    {
        if (disposed) return;
        if (find is not null)
        {
            find.PlaceholderText = L10n.T("Find in chapter");
            AutomationProperties.SetName(find, find.PlaceholderText);
            // The toggle buttons are paired in order with the three labels. Zip stops at the
            // shorter sequence, so extra toggles stay unlabelled.
            if (find.InnerRightContent is Panel toggles)
                foreach ((ToggleButton button, string source) in toggles.Children.OfType<ToggleButton>().Zip(["Match case", "Match whole words", "Use regular expressions"]))
                    Label(button, source);
        }
        if (replace is not null)
        {
            replace.PlaceholderText = L10n.T("Replace");
            AutomationProperties.SetName(replace, replace.PlaceholderText);
        }
        // Buttons are identified by their command rather than their text, which would already be
        // translated. The replace expander has no command, so it is matched by name.
        foreach (Button button in panel.GetVisualDescendants().OfType<Button>())
        {
            string? source = button.Command == SearchCommands.FindNext ? "Find next"
                : button.Command == SearchCommands.FindPrevious ? "Find previous"
                : button.Command == SearchCommands.ReplaceNext ? "Replace next"
                : button.Command == SearchCommands.ReplaceAll ? "Replace all"
                : button.Command == SearchCommands.CloseSearchPanel ? "Close"
                : button.Name == "Expander" ? "Replace" : null;
            if (source is not null) Label(button, source);
        }
        RenderMessage();
    }

    private static void Label(Control control, string source)
    {
        string translated = L10n.T(source);
        ToolTip.SetTip(control, translated);
        AutomationProperties.SetName(control, translated);
    }

    private void MessageChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != TextBlock.TextProperty || writingMessage) return;
        sourceMessage = message?.Text ?? "";
        RenderMessage();
    }

    private void RenderMessage()
    {
        if (message is null) return;
        string source = sourceMessage;
        // A missing resource gives null, which never equals the message, so that branch simply
        // does not apply.
        if (sourceMessage == resources.GetString("SearchNoMatchesFoundText")) source = L10n.T("No matches found");
        else if (sourceMessage == resources.GetString("Search1Match")) source = L10n.F("Matches: {0:N0}", 1);
        else foreach ((string key, string template) in new[] { ("SearchXMatches", "Matches: {0:N0}"), ("SearchXOfY", "{0:N0} / {1:N0}") })
        {
            string? english = resources.GetString(key);
            if (english is null || !SourceTemplate.TryCapture(sourceMessage, english, out object[] values)) continue;
            // Every captured value must parse as an integer in the current culture, with group
            // separators allowed; otherwise the loop stops and the English text stays. For
            // example, under en-US the captures "1,204" and "7" become 1204 and 7 and are then
            // formatted through "{0:N0} / {1:N0}".
            if (!values.All(value => int.TryParse(value as string, NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out _))) break;
            source = L10n.F(template, values.Select(value => (object)int.Parse((string)value, NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.CurrentCulture)).ToArray());
            break;
        }

        // The flag must be set before assigning, because the assignment raises PropertyChanged
        // synchronously.
        writingMessage = true;
        try { message.Text = source; }
        finally { writingMessage = false; }
    }

    public void Dispose()
    {
        disposed = true;
        panel.TemplateApplied -= TemplateApplied;
        L10n.Current.Changed -= LanguageChanged;
        if (message is not null) message.PropertyChanged -= MessageChanged;
        // Frees the resource sets the manager has cached for AvaloniaEdit's strings.
        resources.ReleaseAllResources();
    }
}
