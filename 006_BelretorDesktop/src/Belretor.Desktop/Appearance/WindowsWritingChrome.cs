/*
 * On Windows only, extends a window's client area under its decorations and makes sure the top
 * strip drags the window. Attach sets the decorations, the title-bar height hint and, when the
 * resource is found, the BelretorWindowChrome theme, then calls EnsureCaptionDragBand. Unless the
 * content already has an element with the TitleBar role, a transparent band with that role is
 * placed in the overlay layer. The band leaves CaptionReserve pixels free on the right, and every
 * size change refits it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using System.Runtime.CompilerServices;

namespace Belretor.Desktop.Appearance;

internal static class WindowsWritingChrome
{
    public const double HeaderHeight = 52;
    public const double DialogHeight = 40;
    public const double CompactDialogHeight = 28;
    /// <summary>
    /// Width held back at the right of the drag band: a client width of 1000 gives a band 850 wide.
    /// </summary>
    public const double CaptionReserve = 150;

    internal const string CaptionDragBandName = "WindowsCaptionDragBand";
    /// <summary>
    /// A weak table, so a closed window is not kept alive by its band and a repeat call for the
    /// same window does nothing.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, CaptionDragBand> DragBands = new();

    public static void Attach(Window window, double titleBarHeight)
    {
        if (!OperatingSystem.IsWindows()) return;
        window.WindowDecorations = WindowDecorations.Full;
        window.ExtendClientAreaToDecorationsHint = true;
        window.ExtendClientAreaTitleBarHeightHint = titleBarHeight;
        // The theme is applied only when the resource exists and is a ControlTheme; otherwise the
        // default decorations theme stays.
        if (Application.Current?.TryFindResource(
                "BelretorWindowChrome", null, out var theme) is true && theme is ControlTheme decorationsTheme)
            window.WindowDecorationsTheme = decorationsTheme;
        EnsureCaptionDragBand(window, titleBarHeight);
    }

    internal static void EnsureCaptionDragBand(Window window, double titleBarHeight)
    {
        // Returns when this window already has a band, or when its content tree already marks an
        // element as title bar.
        if (DragBands.TryGetValue(window, out _)
            || window.Content is StyledElement root && ContainsTitleBar(root))
            return;
        var band = new CaptionDragBand
        {
            Name = CaptionDragBandName,
            CaptionHeight = titleBarHeight,
            Height = titleBarHeight,
            Background = Brushes.Transparent,
            Focusable = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        band.SetValue(Canvas.LeftProperty, 0d);
        band.SetValue(Canvas.TopProperty, 0d);
        band.SetValue(WindowDecorationProperties.ElementRoleProperty, WindowDecorationsElementRole.TitleBar);
        // The band is registered before the first install attempt, so any later call for this
        // window returns early.
        DragBands.Add(window, band);
        EventHandler? onOpened = null, onLayout = null;
        EventHandler<TemplateAppliedEventArgs>? onTemplate = null;
        // The overlay layer may not exist yet, so installing is tried now and again on Opened,
        // TemplateApplied and LayoutUpdated; the first success unsubscribes all three, and IndexOf
        // keeps the band from being added twice.
        void Install()
        {
            var layer = OverlayLayer.GetOverlayLayer(window);
            if (layer is null) return;
            if (layer.Children.IndexOf(band) < 0)
                layer.Children.Add(band);
            FitCaptionDragBand(window, band);
            if (onOpened is not null) window.Opened -= onOpened;
            if (onTemplate is not null) window.TemplateApplied -= onTemplate;
            if (onLayout is not null) window.LayoutUpdated -= onLayout;
        }
        onOpened = (_, _) => Install();
        onTemplate = (_, _) => Install();
        onLayout = (_, _) => Install();
        window.Opened += onOpened;
        window.TemplateApplied += onTemplate;
        window.LayoutUpdated += onLayout;
        // This handler is never removed, so the band follows every resize for the window's
        // lifetime.
        window.SizeChanged += (_, _) => FitCaptionDragBand(window, band);
        Install();
    }

    private static void FitCaptionDragBand(Window window, CaptionDragBand band)
    {
        band.Height = band.CaptionHeight;
        // The width clamps to zero when the window is narrower than CaptionReserve.
        band.Width = Math.Max(0, window.ClientSize.Width - CaptionReserve);
    }

    /// <summary>
    /// Searches depth first through the logical children and stops at the first element whose
    /// decoration role is TitleBar.
    /// </summary>
    private static bool ContainsTitleBar(StyledElement element)
    {
        if (element is Visual visual &&
            visual.GetValue(WindowDecorationProperties.ElementRoleProperty) == WindowDecorationsElementRole.TitleBar)
            return true;
        foreach (var child in element.GetLogicalChildren())
            if (child is StyledElement styled && ContainsTitleBar(styled))
                return true;
        return false;
    }

    /// <summary>
    /// A Border that keeps the caption height it was created with, so each fit resets Height to
    /// that value.
    /// </summary>
    internal sealed class CaptionDragBand : Border
    {
        public double CaptionHeight { get; init; }
    }
}
