namespace Belretor.Desktop.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

/// <summary>
/// The composition-safe message box. Enter, or Meta/Control-Enter, submits
/// once per press. An Enter that arrives while an input-method composition
/// is open, or right after one has closed, is left to the composition and
/// does not submit. Held Enter does not repeat the submit.
/// </summary>
public sealed class ChatComposer : TextBox
{
    TextPresenter? presenter;
    bool enterHeld;
    // A composition has just closed; the Enter that closed it must not submit.
    bool committing;
    // Versions each change of the preedit text so a reset queued by an
    // earlier close cannot clear the flag of a later one.
    long compositionVersion;

    /// <summary>
    /// Without this the subclass gets no TextBox theme and so no template.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(TextBox);

    public ChatComposer()
    {
        // Tunnel routing runs this before the TextBox's own Enter handling, so a submitting Enter
        // can be marked handled first.
        AddHandler(KeyDownEvent, OnComposerKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        KeyUp += OnComposerKeyUp;
        LostFocus += OnComposerLostFocus;
    }

    /// <summary>Forgets a held or composition-closing Enter, so the next Enter submits.</summary>
    public void ClearUnsent() => enterHeld = committing = false;

    /// <summary>Raised for Enter, or Meta/Control+Enter, pressed outside an
    /// input-method composition and not held down.</summary>
    public event Action? SubmitRequested;

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        // Detach from the old presenter so a re-applied template leaves no stale handler.
        if (presenter is not null) presenter.PropertyChanged -= PreeditChanged;
        base.OnApplyTemplate(e);
        presenter = e.NameScope.Find<TextPresenter>("PART_TextPresenter");
        if (presenter is not null) presenter.PropertyChanged += PreeditChanged;
    }

    void PreeditChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != TextPresenter.PreeditTextProperty) return;
        var version = ++compositionVersion;
        // Only a non-empty to empty or null change counts as a close.
        if (e.OldValue is string { Length: > 0 } && e.NewValue is not (string { Length: > 0 }))
        {
            // The composition closed: ignore Enter until the queued reset
            // runs, unless a newer preedit change has superseded it.
            committing = true;
            // Background priority lets pending input, including the Enter that closed the
            // composition, be handled before the flag clears.
            Dispatcher.UIThread.Post(() =>
            {
                if (version == compositionVersion) committing = false;
            }, DispatcherPriority.Background);
        }
    }

    void OnComposerKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        var mod = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
        // Shift+Enter and other modifier mixes fall through to the TextBox.
        if (e.Key != Key.Enter || (e.KeyModifiers != 0 && e.KeyModifiers != mod))
            return;
        // Enter while the presenter still shows preedit text belongs to the
        // composition: leave it to base handling.
        if (!string.IsNullOrEmpty(presenter?.PreeditText))
        {
            // Marking it held keeps auto-repeats after the composition closes from submitting
            // before key-up.
            enterHeld = true;
            return;
        }
        e.Handled = true;
        if (committing || enterHeld)
        {
            enterHeld = true; // auto-repeat, or the Enter that closed a composition
        }
        else
        {
            enterHeld = true;
            SubmitRequested?.Invoke();
        }
    }

    void OnComposerKeyUp(object? a, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { enterHeld = false; committing = false; }
    }

    void OnComposerLostFocus(object? a, Avalonia.Input.FocusChangedEventArgs b)
    {
        // Key-up may go to another control after focus leaves, which would leave the flags stuck.
        enterHeld = false; committing = false;
    }
}
