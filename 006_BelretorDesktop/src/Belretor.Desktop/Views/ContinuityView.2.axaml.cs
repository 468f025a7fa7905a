/*
 * Loads the newly selected entry and focuses its title, unless leaving the current entry is
 * refused.
 */
using Avalonia.Controls;

namespace Belretor.Desktop.Views;

public partial class ContinuityView : UserControl
{
    private async void Entries_SelectionChanged(object? s, SelectionChangedEventArgs e)
    {
        if (changing || await CanLeaveAsync() == false) return;
        // Clearing SelectedItem raises SelectionChanged again; the changing flag makes that nested
        // call return at once.
        changing = true; Entries.SelectedItem = null; changing = false;
        await LoadSelectionAsync(); EntryTitle.Focus();
    }
}
