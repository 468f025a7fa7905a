/*
 * Shows an AboutView in a scroll viewer that scrolls only vertically. The window listens for
 * language changes only while open, retranslating its title and view.
 */
using Avalonia.Controls;
using Belretor.Desktop.Localization;
using System;

namespace Belretor.Desktop.Views;

/// <summary>The "About Belretor" window.</summary>
public sealed class AboutWindow : Window
{
    /// <summary>
    /// Kept as a field so Refresh can retranslate the same view instance.
    /// </summary>
    private readonly AboutView view = new() { Margin = new(32) };

    public AboutWindow()
    {
        Title = L10n.T("About Belretor");
        Width = 760;
        Height = 690;
        MinWidth = 520;
        MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = view
        };
        if (OperatingSystem.IsWindows())
        {
            Belretor.Desktop.Appearance.WindowsWritingChrome.Attach(this, Belretor.Desktop.Appearance.WindowsWritingChrome.DialogHeight);
            // Uses the same DialogHeight passed to Attach, so the content starts below that strip.
            scroll.Margin = new Avalonia.Thickness(0, Belretor.Desktop.Appearance.WindowsWritingChrome.DialogHeight, 0, 0);
        }

        Content = scroll;
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Refreshing right after subscribing picks up any language change made since construction.
        L10n.Current.Changed += Refresh;
        Refresh();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Unsubscribing stops the shared L10n.Current from holding and refreshing a closed window.
        L10n.Current.Changed -= Refresh;
        base.OnClosed(e);
    }

    private void Refresh()
    {
        Title = L10n.T("About Belretor");
        view.Refresh();
    }
}
