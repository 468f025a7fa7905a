/*
 * Drives the book tools panel. Select stores the chosen series, book and area, and RefreshLanguage
 * then rebuilds the navigation buttons, headings and book actions from that state. Navigation
 * buttons call NavigateAsync, which drops unknown areas, and drops book-only areas when no book is
 * chosen, before it calls the NavigationRequested delegate. FitLayout splits the workspace grid
 * between the detail surface and the chat, and it collapses to one column below 1120 pixels wide.
 * The chat toggles and ShowChat set a shared visibility flag, but the chat appears only after
 * MountChat has supplied one.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class BookToolsView : UserControl
{
    /// <summary>
    /// This flag records the requested chat visibility. The chat actually shows only when ChatHost
    /// also holds content.
    /// </summary>
    bool chatVisible;
    /// <summary>
    /// The navigation expansion is set from the width only once, at the first nonzero width, so
    /// later resizes leave the user's own expand or collapse choice alone.
    /// </summary>
    bool compactNavigationSet;

    public LocalBook? SelectedBook { get; private set; }
    public LocalSeries? SelectedSeries { get; private set; }
    public SelectionChatView? Chat =>
        ChatHost.Content as SelectionChatView;
    public string Area { get; private set; } = "book";
    /// <summary>
    /// NavigateAsync awaits this delegate but ignores the boolean it returns.
    /// </summary>
    public Func<string, Task<bool>>? NavigationRequested { get; set; }
    public event Action<string>? PrepareRequested;

    public BookToolsView()
    {
        InitializeComponent();
        RefreshLanguage();
        SizeChanged += (_, _) => FitLayout();
    }

    public void Select(LocalSeries series, LocalBook? book, string area)
    {
        // The book must belong to the series. A null book is allowed for areas that cover the
        // whole series.
        if (book != null && book.SeriesId != series.Id)
            throw new InvalidDataException("Choose a book in this series.");
        SelectedSeries = series;
        SelectedBook = book;
        Area = area;
        RefreshLanguage();
    }

    public async Task NavigateAsync(string area)
    {
        if (area is not "book" and not "lore" and not "write" and not "pulse"
            and not "review" and not "search" and not "characters" and not "timeline"
            and not "proposals")
            return;
        // The book, write, review and pulse areas need a selected book. The continuity areas work
        // with the series alone.
        if (SelectedBook == null && area is "book" or "write" or "review" or "pulse") return;
        if (NavigationRequested != null)
            await NavigationRequested(area);
    }

    public void ShowSurface(Control? control)
    {
        // Setting the content to null first means that passing the control already shown still
        // counts as a content change.
        SurfaceHost.Content = null;
        SurfaceHost.Content = control;
        SurfaceHost.IsVisible = control != null;
        Overview.IsVisible = control == null;
    }

    public void MountChat(SelectionChatView chat)
    {
        ChatHost.Content = chat;
        FitLayout();
    }

    public void ShowChat()
    {
        chatVisible = true;
        FitLayout();
    }

    public void RefreshLanguage()
    {
        var heading = Area switch
        {
            "characters" => "Characters", "lore" => "Lore", "timeline" => "Timeline",
            "pulse" => "Pulse", "review" => "Review", "proposals" => "Proposals",
            "search" => "Continuity search", _ => "Book tools"
        };
        Navigation.Header =
            L10n.T(heading) + " · " + (SelectedBook?.Title ?? SelectedSeries?.Title ?? "");
        // Each call rebuilds every navigation button, so their enabled state and active highlight
        // match the current Area and SelectedBook.
        NavigationItems.Children.Clear();
        NavigationItems.Children.Add(new TextBlock
        {
            Text = L10n.T("This book"), Margin = new Avalonia.Thickness(4, 10, 8, 0)
        });
        Nav("book", "Book", SelectedBook != null);
        Nav("write", "Write", SelectedBook != null);
        Nav("review", "Review", SelectedBook != null);
        Nav("pulse", "Pulse", SelectedBook != null);
        NavigationItems.Children.Add(new TextBlock
        {
            Text = L10n.T((SelectedSeries?.IsStandalone ?? false) ? "Book continuity" : "Series continuity"),
            Margin = new Avalonia.Thickness(12, 10, 8, 0)
        });
        Nav("characters", "Characters", true);
        Nav("lore", "Lore", true);
        Nav("timeline", "Timeline", true);
        Nav("proposals", "Proposals", true);
        Nav("search", "Continuity search", true);
        // In the book area the title is the book title, or the series title when no book is
        // chosen. Other areas map to fixed headings, so Area "lore" falls through to "Book tools".
        Title.Text = Area == "book" ? (SelectedBook?.Title ?? SelectedSeries?.Title)
            : L10n.T(Area == "review" ? "Review this book"
            : Area == "proposals" ? "Proposals"
            : Area == "search" ? "Continuity search" : "Book tools");
        Explanation.Text = L10n.T(Area switch
        {
            "review" => "Review continuity, prose and pacing with saved coverage, exact evidence and author decisions.",
            "proposals" => "Review proposed changes from all conversations in this series. Your approval saves a reference; Deny dismisses the proposal.",
            "search" => "Search your local manuscript and eligible continuity. No account or agent is needed.",
            _ => "Keep writing, explore your series references, or prepare a request for Belretor. Your manuscript stays open."
        });
        BookActions.Children.Clear();
        PreparedState.Text = "";
        // Action buttons appear only in the book and review areas and only with a selected book.
        // Each click shows the prepared notice and raises PrepareRequested with its action key,
        // such as "characters".
        if (Area is "book" or "review")
        {
            if (SelectedBook != null)
                foreach (var (action, label) in new[]
                         {
                             ("review", "Review this book"),
                             ("characters", "Extract characters"), ("lore", "Build the lore")
                         })
                {
                    var button = new Button
                    {
                        Content = L10n.T(label),
                        Margin = new Avalonia.Thickness(0, 0, 8, 8)
                    };
                    button.Click += (_, _) =>
                    {
                        PreparedState.Text = L10n.T("Request prepared. Send to start this book analysis.");
                        PrepareRequested?.Invoke(action);
                    };
                    BookActions.Children.Add(button);
                }
        }
        // This label reflects only the flag. FitLayout corrects it to "Show Chat" when no chat is
        // mounted.
        ToggleChat.Content = L10n.T(chatVisible ? "Hide Chat" : "Show Chat");
    }

    void Nav(string area, string label, bool enabled = true)
    {
        // The name is built from the area key, so "timeline" becomes "ToolsTimelineButton". The
        // area must be non-empty for area[0] to exist.
        var button = new Button
        {
            Name = "Tools" + char.ToUpperInvariant(area[0]) + area[1..] + "Button",
            Content = L10n.T(label), IsEnabled = enabled,
            Margin = new Avalonia.Thickness(0, 0, 5, 5),
        };
        button.Classes.Add("quiet");
        button.Classes.Set("active", Area == area);
        button.Click += async (_, _) => await NavigateAsync(area);
        NavigationItems.Children.Add(button);
    }

    void Chat_Click(object? _, Avalonia.Interactivity.RoutedEventArgs e)
    {
        chatVisible = !chatVisible;
        FitLayout();
    }

    void FitLayout()
    {
        // A width of 0, before the first layout pass, counts as wide rather than compact.
        var compact = Bounds.Width > 0 && Bounds.Width < 1120;
        if (!compactNavigationSet && Bounds.Width > 0)
        {
            Navigation.IsExpanded = !compact;
            compactNavigationSet = true;
        }
        var showChat = chatVisible && ChatHost.Content != null;
        // When the view is compact and the chat is showing, the detail view is hidden and the chat
        // takes the full width. At 900 pixels column 0 becomes 0* and column 1 becomes 1*. When
        // wide, column 0 stays 1* and the chat column gets a fixed 360 pixels.
        DetailHost.IsVisible = !compact || !showChat;
        ChatPanel.IsVisible = showChat;
        WorkspaceGrid.ColumnDefinitions[0].Width = new GridLength(compact && showChat ? 0 : 1, GridUnitType.Star);
        WorkspaceGrid.ColumnDefinitions[1].Width = showChat
            ? (compact ? new GridLength(1, GridUnitType.Star) : new GridLength(360))
            : new GridLength(0);
        ToggleChat.Content = L10n.T(showChat ? "Hide Chat" : "Show Chat");
    }
}
