/*
 * Lists the catalog's languages in a selection control and keeps the selection matching the
 * current localization language. Refresh rebuilds the items and the selection under the updating
 * flag, so the selection events this raises are not treated as user choices. The control follows
 * language changes only while it is attached to the visual tree. A failed save puts the list back
 * in step with the current language and shows an error.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class LanguagePicker : UserControl
{
    private bool updating;

    public LanguagePicker()
    {
        InitializeComponent();
        Refresh();
        // Refreshing on attach catches language changes made while the control was detached.
        AttachedToVisualTree += delegate { L10n.Current.Changed += Refresh; Refresh(); };
        DetachedFromVisualTree += delegate { L10n.Current.Changed -= Refresh; };
    }

    private void Refresh()
    {
        updating = true;
        LanguageChoice.ItemsSource = TranslationCatalog.Languages.ToArray();
        // Single throws if no catalog language has the selected code, or if more than one does.
        LanguageChoice.SelectedItem = TranslationCatalog.Languages.Single(language => language.Code == L10n.Current.SelectedLanguage);
        updating = false;
    }

    private void Language_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (updating || LanguageChoice.SelectedItem is not Belretor.Desktop.Localization.LanguageChoice language) return;
        try
        {
            L10n.Current.Select(language.Code);
            ErrorText.IsVisible = false;
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
        {
            // Makes the list show the language L10n.Current reports, rather than the failed pick.
            Refresh();
            ErrorText.Text = L10n.F("Language preference could not be saved: {0}", L10n.Error(exception));
            ErrorText.IsVisible = true;
        }
    }
}
