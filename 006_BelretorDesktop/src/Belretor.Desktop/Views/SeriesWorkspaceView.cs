/*
 * Shows one series as a reference workspace: either the index for characters and lore or a mounted
 * timeline, plus an optional chat column beside it. The view never changes its own area or opens
 * chat: buttons and CycleTab raise events, and the host answers by calling ShowSeries, MountChat
 * or HideChat. Each of those updates Area or ChatVisible, then FitPanels lays out the grid and
 * RefreshLanguage marks the active buttons.
 */
using Belretor.Core;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace Belretor.Desktop.Views;

/// <summary>The reference frame. It is not the app chrome: this is where the consulted work lives.</summary>
public partial class SeriesWorkspaceView : UserControl
{
    private LocalSeries? series;
    public Guid? SeriesId => series?.Id;
    public string Title => series?.Title ?? "";
    public string Area { get; private set; } = "characters";
    public bool ChatVisible { get; private set; }
    public BookIndexView ReferenceIndex => SeriesIndex;
    public event Action<string>? AreaRequested;
    public event Action? ChatRequested;
    public event Action<Guid>? NewBookRequested;
    public event Action<Guid>? ImportRequested;
    public event Action? SettingsRequested;
    public event Action<Guid>? GuidanceRequested;

    public SeriesWorkspaceView()
    {
        InitializeComponent();
        SeriesIndex.UseSeriesNavigation();
        SizeChanged += (_, _) => FitPanels();
        LiveTranslation.Observe(this, RefreshLanguage);
    }

    public void ShowSeries(LocalSeries value, string area)
    {
        // Switching to a different series closes chat, while showing the same series again keeps
        // it open.
        if (series?.Id != value.Id) ChatVisible = false;
        series = value;
        Area = area;
        SeriesTitle.Text = value.Title;
        SeriesAddBookItem.IsVisible = SeriesImportItem.IsVisible = SeriesCreateSeparator.IsVisible = !value.IsStandalone;
        // On a window narrower than 1080, ShowSeries closes chat so the reference area stays
        // visible. MountChat can reopen it, and chat then fills the whole body.
        if (Bounds.Width < 1080) ChatVisible = false;
        RefreshLanguage();
        FitPanels();
    }

    public void RefreshLanguage()
    {
        AutomationProperties.SetName(SeriesMenuButton, L10n.F("Options for {0}", Title));
        CharactersButton.Classes.Set("active", Area == "characters");
        LoreButton.Classes.Set("active", Area == "lore");
        TimelineButton.Classes.Set("active", Area == "timeline");
        SeriesChatButton.Classes.Set("active", ChatVisible);
    }

    /// <summary>Ctrl+Tab: the next reference area (Shift: the previous one).</summary>
    public void CycleTab(bool back)
    {
        string[] areas = ["characters", "lore", "timeline"];
        // Adding Length-1 instead of subtracting 1 keeps the value non-negative for the modulo.
        // For example, going back from "characters" (index 0) gives (0+2)%3 = 2, which is
        // "timeline". If Area is not in the list, IndexOf returns -1, so forward gives
        // "characters" and back gives "lore".
        AreaRequested?.Invoke(areas[(Array.IndexOf(areas, Area) + (back ? areas.Length - 1 : 1)) % areas.Length]);
    }

    public void MountTimeline(Control timeline) => Mount(SeriesTimelineHost, timeline);

    public void MountChat(Control chat)
    {
        Mount(SeriesChatHost, chat);
        ChatVisible = true;
        FitPanels();
        RefreshLanguage();
    }

    public void HideChat()
    {
        ChatVisible = false;
        FitPanels();
        RefreshLanguage();
    }

    /// <summary>
    /// Detaches a control from a Panel or ContentControl parent so another host can take it.
    /// Parents of any other type are left untouched.
    /// </summary>
    public static void RemoveFromParent(Control body)
    {
        if (body.Parent is Panel panel) panel.Children.Remove(body);
        else if (body.Parent is ContentControl content) content.Content = null;
    }

    private static void Mount(ContentControl host, Control body)
    {
        // Mounting the control a host already holds does nothing. Otherwise the control is
        // detached first, because a control can have only one visual parent.
        if (ReferenceEquals(host.Content, body)) return;
        RemoveFromParent(body);
        host.Content = body;
    }

    private void FitPanels()
    {
        // Compact means chat is open on a window narrower than 1080. The reference column then
        // drops to width 0 and chat takes the star column, with no border, padding or spacing.
        var compact = ChatVisible && Bounds.Width < 1080;
        SeriesIndex.IsVisible = Area != "timeline" && !compact;
        SeriesTimelineHost.IsVisible = Area == "timeline" && !compact;
        SeriesChatBorder.IsVisible = ChatVisible;
        SeriesChatBorder.BorderThickness = new(compact ? 0 : 1, 0, 0, 0);
        SeriesChatBorder.Padding = new(compact ? 0 : 16, 0, 0, 0);
        SeriesBody.ColumnDefinitions[0].Width = compact ? new(0) : GridLength.Star;
        // In the wide layout the reference column fills the space, chat is fixed at 370, and the
        // columns are 24 apart.
        SeriesBody.ColumnDefinitions[1].Width = !ChatVisible ? new(0) : compact ? GridLength.Star : new(370);
        SeriesBody.ColumnSpacing = ChatVisible && !compact ? 24 : 0;
    }

    private void Area_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Area buttons carry their area name in Tag, and any other sender is ignored.
        if (sender is Button { Tag: string area }) AreaRequested?.Invoke(area);
    }

    private void Chat_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ChatRequested?.Invoke();

    private void NewBook_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // ShowSeries hides these menu items for standalone series, and this check keeps the
        // handler from acting for them as well.
        if (series is not null && !series.IsStandalone) NewBookRequested?.Invoke(series.Id);
    }

    private void Import_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (series is not null && !series.IsStandalone) ImportRequested?.Invoke(series.Id);
    }

    private void Guidance_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (series is not null) GuidanceRequested?.Invoke(series.Id);
    }

    private void Settings_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SettingsRequested?.Invoke();
}
