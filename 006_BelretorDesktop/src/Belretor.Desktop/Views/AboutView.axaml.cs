/*
 * Shows the installed version and lets the user pick a third-party component to read its licence
 * text.
 */
using Avalonia.Controls;
using Belretor.Desktop.Licensing;
using Belretor.Desktop.Updates;

namespace Belretor.Desktop.Views;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
        ComponentPicker.ItemsSource = ThirdPartyLicences.Components;
        // Starts on the first component so the picker is not empty.
        ComponentPicker.SelectedIndex = 0;
        Refresh();
    }

    public void Refresh()
        => VersionText.Text = Belretor.Desktop.Localization.L10n.F("Installed version {0}", DesktopUpdateService.InstalledVersion);

    private void Component_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Does nothing if the text box is still unassigned or the selection is empty.
        if (LicenceText is null || ComponentPicker.SelectedItem is not LicenceComponent component) return;
        LicenceText.Text = ThirdPartyLicences.TextFor(component);
        // Resets the caret so each licence is shown from its start.
        LicenceText.CaretIndex = 0;
    }
}
