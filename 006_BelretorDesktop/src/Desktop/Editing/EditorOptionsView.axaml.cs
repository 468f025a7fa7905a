/*
 * Keeps an editor-options panel in step with an EditorOptions record and reports each user edit as
 * a new record. SetOptions stores the record and writes every field into the controls while the
 * updating flag is raised. That stops the change handlers, which those writes trigger, from
 * echoing the values back. Each handler copies current with one field changed and raises
 * OptionsRequested. current changes only through SetOptions, so later edits build on the last
 * record passed in.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class EditorOptionsView : UserControl
{
    /// <summary>
    /// Set only during SetOptions; while it is set, every change handler returns without raising an
    /// event.
    /// </summary>
    bool updating;
    /// <summary>
    /// Starting record, which the constructor pushes into the controls before any host calls
    /// SetOptions.
    /// </summary>
    EditorOptions current = new(false, true, true, true, true, false, "en-GB", false, "off",
        60,
        "novel", 1.4, 0d, 0d,
        18d, "Georgia", 656d);
    public event Action<EditorOptions>? OptionsRequested;
    public event Action? PreviewRequested;
    public EditorOptionsView()
    {
        InitializeComponent();
        SetOptions(current);
    }
    public void SetOptions(EditorOptions options)
    {
        updating = true;
        current = options;
        // Exactly one of the two mode choices carries the active class.
        QuietChoice.Classes.Set("active", !options.Enhanced);
        EnhancedChoice.Classes.Set("active", options.Enhanced);
        // The help text marks the selected mode as current and offers the other one as a choice.
        AutomationProperties.SetHelpText(QuietChoice, options.Enhanced ? L10n.T("Choose quiet editor") : L10n.T("Current editor mode"));
        AutomationProperties.SetHelpText(EnhancedChoice, options.Enhanced ? L10n.T("Current editor mode") : L10n.T("Choose enhanced editor"));
        CharactersChoice.IsChecked = options.Characters;
        PlacesChoice.IsChecked = options.Places;
        LoreChoice.IsChecked = options.Lore;
        Categories.IsVisible = options.Enhanced;
        BreakShortcutsChoice.IsChecked = options.BreakShortcuts;
        FormattingBarChoice.IsChecked = options.FormattingBar;
        var canonical = TypingVoices.Canonical(options.TypingSound);
        // If no item's Tag matches the canonical voice, the previous selection stays.
        foreach (var item in TypingSoundPicker.Items.OfType<ComboBoxItem>())
            if (item.Tag as string == canonical) TypingSoundPicker.SelectedItem = item;
        // Out-of-range stored volumes are clamped for display, so 150 shows as 100.
        TypingVolumeSlider.Value = Math.Clamp(options.TypingVolume, 0, 100);
        TypingVolumeRow.IsVisible = canonical != "off";
        updating = false;
    }
    void Quiet_Click(object? sender, RoutedEventArgs e) => OptionsRequested?.Invoke(current with { Enhanced = false });
    void Enhanced_Click(object? sender, RoutedEventArgs e) => OptionsRequested?.Invoke(current with { Enhanced = true });
    void Category_Changed(object? sender, RoutedEventArgs e)
    {
        // The null checks cover events raised before the named controls are assigned.
        if (updating || CharactersChoice == null || PlacesChoice == null || LoreChoice == null) return;
        OptionsRequested?.Invoke(current with {
            Characters = CharactersChoice.IsChecked == true,
            Places = PlacesChoice.IsChecked == true,
            Lore = LoreChoice.IsChecked == true
        });
    }
    void BreakShortcuts_Changed(object? sender, RoutedEventArgs e)
    {
        if (!updating && BreakShortcutsChoice != null)
            OptionsRequested?.Invoke(current with { BreakShortcuts = BreakShortcutsChoice.IsChecked == true });
    }
    void FormattingBar_Changed(object? sender, RoutedEventArgs e)
    {
        if (!updating && FormattingBarChoice != null)
            OptionsRequested?.Invoke(current with { FormattingBar = FormattingBarChoice.IsChecked == true });
    }
    void TypingSound_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (updating || TypingSoundPicker?.SelectedItem is not ComboBoxItem item) return;
        var voice = TypingVoices.Canonical(item.Tag as string);
        // Reselecting the voice already in use raises no request.
        if (voice == current.TypingSound) return;
        OptionsRequested?.Invoke(current with { TypingSound = voice });
    }
    void Volume_Changed(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (updating || TypingVolumeSlider == null) return;
        // The slider value is rounded before comparing, so 42.6 becomes 43, and a drag within the
        // same whole number sends nothing.
        var volume = Math.Clamp((int)Math.Round(TypingVolumeSlider.Value), 0, 100);
        if (volume == current.TypingVolume) return;
        OptionsRequested?.Invoke(current with { TypingVolume = volume });
    }
    void Volume_Released(object? sender, PointerReleasedEventArgs e)
    {
        // The preview plays once the slider is released, not on every value change, and only while
        // the typing sound is enabled.
        if (!updating && TypingVoices.IsEnabled(current)) PreviewRequested?.Invoke();
    }
}
