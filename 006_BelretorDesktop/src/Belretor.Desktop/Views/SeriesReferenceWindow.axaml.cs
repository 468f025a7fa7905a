/*
 * Edits the reference entries of one series: it lists them from the library, loads the chosen
 * entry into the kind, title, aliases and notes fields, and saves edits back through the library.
 * LoadAsync fills the list and must run after the three-argument constructor. Switching entries,
 * starting a new one or closing asks before dropping fields that differ from the loaded entry.
 * While a save runs, every input is disabled and closing is refused.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Belretor.Core.Library;
using Avalonia.Interactivity;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class SeriesReferenceWindow : Window
{
    readonly ILocalLibrary? library;
    readonly Guid seriesId;
    LocalBibleEntry? selected;
    /// <summary>
    /// changing stops Entry_Changed from reacting to selections made in code, saving blocks closing
    /// and a second save, and discardConfirmed lets the repeated Close through.
    /// </summary>
    bool changing, saving, discardConfirmed;

    public event Action? Saved;
    public SeriesReferenceWindow()
    {
        InitializeComponent();
        // Saving stays off for the parameterless constructor, which has no library; the other
        // constructor turns it back on.
        SaveButton.IsEnabled = false;
        if (OperatingSystem.IsMacOS()) { ExtendClientAreaToDecorationsHint = true; ExtendClientAreaTitleBarHeightHint = 38; ReferenceLayout.Margin = new(28, 52, 28, 28); }
        else if (OperatingSystem.IsWindows()) Belretor.Desktop.Appearance.WindowsWritingChrome.Attach(this, Belretor.Desktop.Appearance.WindowsWritingChrome.CompactDialogHeight);
        Kind.SelectedIndex = 0;
        // The close is cancelled at once, before the prompt is awaited; if the user confirms,
        // discardConfirmed is set and Close runs again, and this time it skips the check.
        Closing += async (_, e) =>
        {
            if (saving) { e.Cancel = true; return; }
            if (!discardConfirmed && Dirty)
            {
                e.Cancel = true;
                if (await ConfirmDiscard()) { discardConfirmed = true; Close(); }
            }
        };
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; Close(); }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }
    public SeriesReferenceWindow(ILocalLibrary library, Guid seriesId, string scope) : this()
    {
        this.library = library; this.seriesId = seriesId; ScopeLabel.Text = scope; SaveButton.IsEnabled = true;
    }
    public async Task LoadAsync()
    {
        if (library is null) return;
        var entries = await library.ListBibleEntriesAsync(seriesId);
        changing = true; Entries.ItemsSource = entries; changing = false;
        if (entries.Count > 0) { changing = true; Entries.SelectedIndex = 0; changing = false; Load(entries[0]); }
    }
    /// <summary>
    /// Falls back to "character" when no item is selected or its Tag is not a string.
    /// </summary>
    string EntryType => (Kind.SelectedItem as ComboBoxItem)?.Tag as string ?? "character";
    /// <summary>
    /// Null fields count as empty, so with no entry loaded, a blank form of kind "character" is not
    /// dirty.
    /// </summary>
    bool Dirty => EntryType != (selected?.EntryType ?? "character") || (EntryTitle.Text ?? "") != (selected?.Title ?? "") || (Aliases.Text ?? "") != (selected?.Aliases ?? "") || (Notes.Text ?? "") != (selected?.BodyMarkdown ?? "");
    Task<bool> ConfirmDiscard() => DeskDialogs.ConfirmAsync(this, L10n.T("Unsaved reference"), L10n.T("Discard your unsaved changes to this reference?"), L10n.T("Discard changes"));

    void Load(LocalBibleEntry? entry)
    {
        // "place" maps to index 1 and "lore" to 2; any other type, or no entry, maps to 0.
        selected = entry; Kind.SelectedIndex = entry?.EntryType switch { "place" => 1, "lore" => 2, _ => 0 };
        EntryTitle.Text = entry?.Title ?? ""; Aliases.Text = entry?.Aliases ?? ""; Notes.Text = entry?.BodyMarkdown ?? "";
    }
    async void Entry_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (changing || saving || Entries.SelectedItem is not LocalBibleEntry next || next.Id == selected?.Id) return;
        changing = true;
        // If the user declines, the previous entry is selected again; changing is still true, so
        // that does not run this check again.
        try { if (!Dirty || await ConfirmDiscard()) Load(next); else Entries.SelectedItem = selected; }
        finally { changing = false; }
    }
    async void New_Click(object? sender, RoutedEventArgs e)
    {
        if (Dirty && !await ConfirmDiscard()) return;
        changing = true; Entries.SelectedItem = null; Load(null); changing = false; EntryTitle.Focus();
    }
    async void Save_Click(object? sender, RoutedEventArgs e)
    {
        if (saving || library is null) return;
        saving = true; NewButton.IsEnabled = Entries.IsEnabled = SaveButton.IsEnabled = Kind.IsEnabled = EntryTitle.IsEnabled = Aliases.IsEnabled = Notes.IsEnabled = false;
        try
        {
            // When no entry is selected, the draft has a null Id and revision 0, which is how a
            // new entry is saved.
            var saved = await library.SaveBibleEntryAsync(new LocalBibleDraft(selected?.Id, seriesId, EntryType, EntryTitle.Text ?? "", Notes.Text ?? "", Aliases.Text ?? "", selected?.Revision ?? 0));
            selected = saved; changing = true;
            // Drops any old copy of the saved entry by Id, then sorts by title ignoring case, so
            // "beta" comes after "Alpha".
            var items = Entries.Items.OfType<LocalBibleEntry>().Where(entry => entry.Id != selected.Id).Append(selected).OrderBy(entry => entry.Title, StringComparer.OrdinalIgnoreCase).ToArray();
            Entries.ItemsSource = items; Entries.SelectedItem = selected; Load(selected); changing = false;
            Status.Text = L10n.T("Reference saved."); Saved?.Invoke();
        }
        catch (Exception ex) { Status.Text = L10n.F("Reference could not be saved: {0}", L10n.Error(ex)); }
        finally { saving = changing = false; NewButton.IsEnabled = Entries.IsEnabled = SaveButton.IsEnabled = Kind.IsEnabled = EntryTitle.IsEnabled = Aliases.IsEnabled = Notes.IsEnabled = true; }
    }
    void Close_Click(object? sender, RoutedEventArgs e) => Close();
}
