/*
 * Builds modal dialogs entirely in code, each from the shared Create window factory, and awaits
 * ShowDialog on the owner so the caller gets whatever value the dialog was closed with. The text
 * prompt yields trimmed text or null, the confirmation yields a bool, and the two previews show
 * read-only text and return nothing. The command palette rebuilds its rows on every keystroke,
 * disables rows whose action cannot run in the given context, and returns the chosen action or
 * null. Key handlers are added with tunnel routing so the window sees Escape, Enter and arrow keys
 * before the focused text box does.
 */
using Belretor.Core.Library;
using Belretor.Desktop.Editing;
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Automation;
using Avalonia.Media;
using Belretor.Desktop.Localization;
using AvaloniaEdit;

namespace Belretor.Desktop;

internal static class DeskDialogs
{
    /// <summary>
    /// Returns the trimmed text, or null when the user cancels, presses Escape or closes the
    /// window, since Close(null) and a closed window both give null.
    /// </summary>
    public static async Task<string?> AskAsync(Window owner, string title, string label)
    {
        var input = new TextBox
        {
            PlaceholderText = label,
            MinWidth = 340,
        };

        var dialog = Create(title, 440, 200);

        var panel = new StackPanel { Spacing = 16 };

        panel.Children.Add(new TextBlock
        {
            Text = label,
        });

        panel.Children.Add(input);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };

        var cancel = new Button
        {
            Content = L10n.T("Cancel"),
        };

        cancel.Click += (_, _) =>
            dialog.Close(null);

        var create = new Button
        {
            Content = L10n.T("Create"),
            IsDefault = true,
        };

        // Blank or whitespace-only input leaves the dialog open instead of closing with an empty
        // name, so callers never receive "" from this path.
        create.Click += (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(input.Text))
                dialog.Close(input.Text.Trim());
        };

        actions.Children.Add(cancel);
        actions.Children.Add(create);

        panel.Children.Add(actions);

        dialog.Content = panel;

        // Tunnel routing lets the dialog catch Escape before the TextBox can handle it, and
        // marking it handled stops it from reaching the box.
        dialog.AddHandler(
            InputElement.KeyDownEvent,
            (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    dialog.Close(null);
                }
            },
            RoutingStrategies.Tunnel
        );

        // Focus is set once the window has opened, so typing goes straight into the input.
        dialog.Opened += (_, _) =>
            input.Focus();

        return await dialog.ShowDialog<string?>(owner);
    }

    /// <summary>
    /// Closing through the window frame ends ShowDialog without a value, which becomes false for
    /// bool, so only the confirm button returns true.
    /// </summary>
    public static async Task<bool> ConfirmAsync(
        Window owner,
        string title,
        string message,
        string action
    )
    {
        var dialog = Create(title, 500, 240);

        var content = new StackPanel { Spacing = 22 };

        content.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
        });

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
        };

        // Cancel is the default button, so pressing Enter dismisses the dialog rather than
        // carrying out the action.
        var cancel = new Button
        {
            Content = L10n.T("Cancel"),
            IsDefault = true,
        };

        cancel.Click += (_, _) =>
            dialog.Close(false);

        var confirm = new Button
        {
            Content = action,
        };

        confirm.Click += (_, _) =>
            dialog.Close(true);

        actions.Children.Add(cancel);
        actions.Children.Add(confirm);

        content.Children.Add(actions);

        dialog.Content = content;

        return await dialog.ShowDialog<bool>(owner);
    }

    public static async Task PreviewAsync(
        Window owner,
        LocalChapterRevision revision
    )
    {
        var dialog = Create(
            L10n.F("Revision preview — {0}", revision.Title),
            760,
            600
        );

        dialog.Content = new TextBox
        {
            Text = revision.BodyMarkdown,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Georgia"),
            FontSize = 18,
        };

        await dialog.ShowDialog(owner);
    }

    public static async Task PreviewSavedPassageAsync(
        Window owner,
        LocalSavedPassage passage
    )
    {
        var dialog = Create(
            L10n.F("Saved passage — {0}", passage.SourceChapterTitle),
            720,
            540
        );

        // Three rows: the source line sizes to its text, the body takes the remaining height, and
        // the Close button sits at the bottom.
        var panel = new Grid
        {
            RowDefinitions = RowDefinitions.Parse("Auto,*,Auto"),
            RowSpacing = 16,
        };

        panel.Children.Add(new TextBlock
        {
            Text = L10n.F("From {0} · {1:dd MMM yyyy}", passage.SourceChapterTitle, passage.CreatedAt),
            TextWrapping = TextWrapping.Wrap,
        });

        var body = new TextBox
        {
            Text = passage.BodyMarkdown,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Georgia"),
            FontSize = 18,
        };

        Grid.SetRow(body, 1);
        panel.Children.Add(body);

        var close = new Button
        {
            Content = L10n.T("Close"),
            HorizontalAlignment = HorizontalAlignment.Right,
        };

        close.Click += (_, _) => dialog.Close();
        Grid.SetRow(close, 2);
        panel.Children.Add(close);

        dialog.Content = panel;
        dialog.AddHandler(
            InputElement.KeyDownEvent,
            (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    dialog.Close();
                }
            },
            RoutingStrategies.Tunnel
        );
        await dialog.ShowDialog(owner);
    }

    /// <summary>
    /// The mac flag only chooses which shortcut hint text each row shows; context decides which
    /// rows are enabled.
    /// </summary>
    public static async Task<DeskAction?> CommandsAsync(Window owner, DeskCommandContext context, bool mac)
    {
        var dialog = Create(L10n.T("Commands"), 560, 560);
        var panel = new Grid { RowDefinitions = RowDefinitions.Parse("Auto,*,Auto"), RowSpacing = 14 };
        var query = new TextBox
        {
            PlaceholderText = L10n.T("Search commands…"),
            Padding = new Avalonia.Thickness(12, 10),
        };

        AutomationProperties.SetName(query, L10n.T("Search commands"));

        var list = new ListBox();
        var empty = new TextBlock
        {
            Text = L10n.T("No matching commands. Try a different word."),
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        empty.Classes.Add("muted");
        var help = new TextBlock
        {
            Text = L10n.T("↑ ↓ choose · Enter run · Esc close"),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        help.Classes.Add("muted");
        var run = new Button { Content = L10n.T("Run command"), IsEnabled = false };
        run.Classes.Add("primary");

        // Rebuilds every row from the current query, with an empty query when Text is null, then
        // preselects the first enabled row.
        void Refresh()
        {
            list.ItemsSource = DeskCommands.Search(query.Text ?? "")
                .Select(c =>
                {
                    var item = new Grid
                    {
                        ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"),
                        ColumnSpacing = 20,
                    };
                    var label = new TextBlock
                    {
                        Text = c.Label,
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    item.Children.Add(label);
                    var key = new TextBlock
                    {
                        Text = c.Hint(mac),
                        FontSize = 11,
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    key.Classes.Add("muted");
                    Grid.SetColumn(key, 1);
                    item.Children.Add(key);
                    // Tag carries the action so Run can read it back from the selected row.
                    var row = new ListBoxItem
                    {
                        Content = item,
                        Tag = c.Action,
                        IsEnabled = DeskCommands.CanExecute(c.Action, context),
                    };
                    AutomationProperties.SetName(row, c.Label + " " + c.Hint(mac));
                    return row;
                })
                .ToArray();
            empty.IsVisible = list.ItemCount == 0;
            // Clearing the selection first means that when no row is enabled nothing stays
            // selected, and the SelectionChanged handler turns the Run button off.
            list.SelectedIndex = -1;
            foreach (var row in list.Items.OfType<ListBoxItem>())
            {
                if (!row.IsEnabled) continue;
                list.SelectedItem = row;
                break;
            }
        }

        void Run()
        {
            // Disabled rows and rows without a DeskAction tag are ignored, so Enter or a double
            // tap on them does nothing.
            if (list.SelectedItem is ListBoxItem { IsEnabled: true, Tag: DeskAction action })
                dialog.Close(action);
        }

        run.Click += (_, _) => Run();
        // Run stays enabled only while an enabled row is selected.
        list.SelectionChanged += (_, _) => run.IsEnabled = list.SelectedItem is ListBoxItem { IsEnabled: true };
        query.TextChanged += (_, _) => Refresh();
        list.DoubleTapped += (_, _) => Run();
        dialog.AddHandler(
            InputElement.KeyDownEvent,
            (_, e) =>
            {
                // Any modifier key skips this handler, so chords such as Shift+Down reach the text
                // box unchanged.
                if (e.KeyModifiers != KeyModifiers.None) return;
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    // Closing without a result makes ShowDialog return null, the same value the
                    // caller gets when the window is closed any other way.
                    dialog.Close();
                }
                else if (e.Key == Key.Return)
                {
                    e.Handled = true;
                    Run();
                }
                else if (e.Key is Key.Down or Key.Up)
                {
                    e.Handled = true;
                    var rows = list.Items.OfType<ListBoxItem>().ToArray();
                    var index = list.SelectedIndex;
                    for (var step = 0; step < rows.Length; step++)
                    {
                        // The arrow keys wrap around through the modulo; with 5 rows and the last
                        // one (index 4) selected, Down gives (4 + 1 + 5) % 5 = 0, and from no
                        // selection (-1) Down gives 0.
                        index = (index + (e.Key == Key.Down ? 1 : -1) + rows.Length) % rows.Length;
                        // Disabled rows are skipped, and because the loop takes at most one step
                        // per row it stops when every row is disabled, leaving the selection
                        // unchanged.
                        if (!rows[index].IsEnabled) continue;
                        list.SelectedIndex = index;
                        list.ScrollIntoView(rows[index]);
                        break;
                    }
                }
            },
            RoutingStrategies.Tunnel
        );
        panel.Children.Add(query);

        // The list and the empty message share one grid cell, and Refresh sets the message visible
        // only when there are no rows, so it shows in place of the list.
        var results = new Grid();
        results.Children.Add(list);
        results.Children.Add(empty);
        Grid.SetRow(results, 1);
        panel.Children.Add(results);

        var footer = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"),
            ColumnSpacing = 12,
        };
        footer.Children.Add(help);
        Grid.SetColumn(run, 1);
        footer.Children.Add(run);
        Grid.SetRow(footer, 2);
        panel.Children.Add(footer);
        dialog.Content = panel;
        // The first Refresh must run before the dialog opens so the full command list is already
        // there on first display.
        Refresh();
        dialog.Opened += (_, _) => query.Focus();
        return await dialog.ShowDialog<DeskAction?>(owner);
    }

    /// <summary>
    /// The minimum size equals the starting size, so the user can make the window larger but never
    /// smaller than its layout.
    /// </summary>
    private static Window Create(string title, int width, int height)
    {
        var window = new Window
        {
            Title = title,
            Width = width,
            Height = height,
            MinWidth = width,
            MinHeight = height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Padding = new Avalonia.Thickness(24),
            CanResize = true,
        };

        return window;
    }
}
