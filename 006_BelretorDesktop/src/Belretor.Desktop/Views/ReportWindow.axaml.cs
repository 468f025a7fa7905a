using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Belretor.Desktop.Appearance;
using Belretor.Desktop.Localization;
using System;
using System.Threading.Tasks;

namespace Belretor.Desktop.Views;

/// <summary>A modal report window. It closes only after the close check accepts the close, and
/// it restores keyboard focus to whatever held it when it opened — so a report launched
/// from the keyboard does not return focus to nowhere. The window is centred over its
/// owner.</summary>
public sealed partial class ReportWindow : Window
{
    private readonly Func<Task<bool>>? canClose;
    private bool checking, allowClose;
    private Control? priorFocus;

    public Control Body { get; }
    public Func<bool>? MayRestoreFocus { get; set; }

    public ReportWindow() : this(new Panel(), string.Empty) { }

    public ReportWindow(Control body, string title, Func<Task<bool>>? canClose = null)
    {
        InitializeComponent();
        Body = body;
        Title = title;
        this.canClose = canClose;
        ReportBody.Content = body;
        if (OperatingSystem.IsWindows()) { WindowsWritingChrome.Attach(this, WindowsWritingChrome.DialogHeight); ReportLayout.Margin = new Avalonia.Thickness(20, 48, 20, 20); }
        LiveTranslation.Name(ReportCloseButton, () => L10n.T("Close"));

        Opened += (_, _) =>
        {
            // Captured before the close button takes focus below.
            priorFocus = (Owner as TopLevel)?.FocusManager?.GetFocusedElement() as Control;
            ReportCloseButton.Focus();
        };
        // The title-bar close button bypasses RequestCloseAsync, which enforces the
        // close check; a window-manager close or Alt+F4 also reaches here. Veto this
        // close and route it through the same CanLeaveAsync() check.
        Closing += (_, e) =>
        {
            if (allowClose) return;
            e.Cancel = true;
            // Posted so the check runs after this Closing event returns; while a check is running,
            // the extra request is dropped.
            if (!checking) Dispatcher.UIThread.Post(async () => await RequestCloseAsync());
        };
        AddHandler(KeyDownEvent, async (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            // Marked handled before the await, so Escape does not bubble further while the check
            // runs.
            e.Handled = true;
            await RequestCloseAsync();
        }, RoutingStrategies.Bubble, handledEventsToo: false);

        // Deferred so a window closing because its owner is closing does not take focus
        // that the owner has not finished settling on itself. Restoration is skipped when
        // the owner is not active, when the caller has opted out, or when the focus can
        // no longer be returned.
        Closed += (_, _) =>
        {
            // Detach the report from the window before releasing it: otherwise the
            // reference this window deliberately holds keeps the whole body — and every
            // handler on it — attached after the window closes.
            ReportBody.Content = null;
            Dispatcher.UIThread.Post(() =>
            {
                // An unset MayRestoreFocus allows restoration.
                if (MayRestoreFocus?.Invoke() ?? true)
                    if (Owner is { } owner && owner.IsActive && priorFocus is { } previous && previous.IsEffectivelyVisible && previous.IsEnabled)
                        priorFocus.Focus();
            }, DispatcherPriority.Background);
        };
    }

    /// <summary>
    /// Without a close check, leaving is always allowed.
    /// </summary>
    public Task<bool> CanLeaveAsync() => canClose?.Invoke() ?? Task.FromResult(true);

    public async Task<bool> RequestCloseAsync()
    {
        if (allowClose) return true;
        // A check already in flight answers false, so a second click, Escape or window close never
        // runs the close check twice.
        if (checking) return false;
        checking = true;
        try
        {
            if (!await CanLeaveAsync()) return false;
            // Set before Close() so the Closing handler lets this close through instead of vetoing
            // it again.
            allowClose = true;
            Close();
            return true;
        }
        catch (Exception ex)
        {
            // A failing check keeps the window open and shows the error; allowClose stays false,
            // so a later attempt checks again.
            ReportError.Text = L10n.Error(ex).ToString();
            ReportError.IsVisible = true;
            return false;
        }
        finally { checking = false; }
    }

    private async void Close_Click(object? sender, RoutedEventArgs e) => await RequestCloseAsync();
}
