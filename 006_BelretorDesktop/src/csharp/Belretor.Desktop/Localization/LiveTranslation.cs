/*
 * Keeps control text, content, headers, placeholders, automation names and tooltips in step with
 * the current language. Each setter renders a value, writes it, and stores a per-key refresh that
 * re-renders only while the control still shows the value last written, so a value set elsewhere
 * is left alone. A control's refreshes run on L10n.Current.Changed, but only while the control
 * sits in a visible Window; attach, open, close and detach events hook and unhook that listener.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Belretor.Core;

namespace Belretor.Desktop.Localization;

internal static class LiveTranslation
{
    private sealed class Bindings
    {
        public readonly Dictionary<string, Action> Refresh = new();
        /// <summary>
        /// Iterates a snapshot so a refresh that binds another key does not change the dictionary
        /// mid-loop.
        /// </summary>
        public void Update() { foreach (Action update in Refresh.Values.ToArray()) update(); }
    }

    /// <summary>
    /// Weak keys let a control be collected even though its bindings are stored here.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, Bindings> controls = new();

    private static void Bind(Control control, string key, Func<object?> read, Action<object?> write, Func<object?> render)
    {
        // Observe runs only when a control first gets its Bindings, so each control subscribes
        // once however many keys it binds.
        Bindings bindings = controls.GetValue(control, item => { Bindings value = new(); Observe(item, value.Update); return value; });
        object? expected = render();
        write(expected);
        // Binding the same key again replaces the earlier refresh, so calling SetText twice keeps
        // only the second render.
        bindings.Refresh[key] = () =>
        {
            // If something else changed the property since the last write, that value wins and
            // this key stops updating until it is shown again.
            if (!Equals(read(), expected)) return;
            expected = render();
            write(expected);
        };
    }

    public static void Observe(Control owner, Action refresh)
    {
        var dispatcher = owner.Dispatcher;
        Window? window = null;
        bool listening = false;
        long attachment = 0;
        void Post()
        {
            // Unhook and Reveal bump attachment, so a run posted under an earlier attachment finds
            // a mismatch and does nothing.
            long captured = attachment;
            if (dispatcher.CheckAccess()) Run();
            else dispatcher.Post(Run);
            void Run()
            {
                if (listening && attachment == captured) refresh();
            }
        }
        void Unhook()
        {
            attachment++;
            listening = false;
            L10n.Current.Changed -= Post;
            if (window is not null)
            {
                window.Opened -= WindowOpened;
                window.Closed -= WindowClosed;
                window = null;
            }
        }
        void Reveal()
        {
            // Subscribes once and only when the window is visible; a hidden window waits for
            // Opened.
            if (listening || window?.IsVisible is not true) return;
            listening = true;
            attachment++;
            L10n.Current.Changed += Post;
            // Refreshes at once to catch language changes made while not listening.
            Post();
        }
        void WindowOpened(object? sender, EventArgs e) { Reveal(); }
        void WindowClosed(object? sender, EventArgs e) { Unhook(); }
        void AttachView()
        {
            Unhook();
            window = TopLevel.GetTopLevel(owner) as Window;
            if (window is null) return;
            window.Opened += WindowOpened;
            window.Closed += WindowClosed;
            Reveal();
        }
        owner.AttachedToVisualTree += (_, _) => AttachView();
        owner.DetachedFromVisualTree += (_, _) => Unhook();
        // AttachedToVisualTree has already fired for a control that is attached now, so attach
        // here.
        if (TopLevel.GetTopLevel(owner) is Window) AttachView();
    }

    public static T Text<T>(T control, Func<string> render) where T : TextBlock { SetText(control, render); return control; }
    public static void SetText(TextBlock control, Func<string> render) => Bind(control, "text", () => control.Text, v => control.Text = (string?)v, () => render());
    public static T Content<T>(T control, Func<object?> render) where T : ContentControl { SetContent(control, render); return control; }
    public static void SetContent(ContentControl control, Func<object?> render) => Bind(control, "content", () => control.Content, v => control.Content = v, render);
    public static T Header<T>(T control, Func<object?> render) where T : Avalonia.Controls.Primitives.HeaderedContentControl
    {
        Bind(control, "header", () => control.Header, v => control.Header = v, render); return control;
    }
    public static T Placeholder<T>(T control, Func<string> render) where T : TextBox { SetPlaceholder(control, render); return control; }
    public static void SetPlaceholder(TextBox control, Func<string> render) => Bind(control, "placeholder", () => control.PlaceholderText, v => control.PlaceholderText = (string?)v, () => render());
    public static void Name(Control control, Func<string> render) => Bind(control, "name", () => AutomationProperties.GetName(control), v => AutomationProperties.SetName(control, (string?)v), () => render());
    public static void Tip(Control control, Func<object?> render) => Bind(control, "tooltip", () => ToolTip.GetTip(control), v => ToolTip.SetTip(control, v), render);

    public static void Choices(ComboBox control)
    {
        object? value = control.SelectedItem;
        System.Collections.IEnumerable? choices = control.ItemsSource;
        // Clearing then restoring the source makes the items render again; the selection is put
        // back because clearing can drop it.
        control.ItemsSource = null;
        control.ItemsSource = choices;
        control.SelectedItem = value;
    }
}
