/*
 * Shows and edits spelling preferences and the personal word list. The live-spelling box and
 * language picker are filled from an EditorOptions record, and user changes raise OptionsRequested
 * with a modified copy instead of changing that record; only SetOptions replaces it. Word edits
 * run through Run, which refreshes the filtered list and reports an outcome or error message.
 * Import, export and licences only raise events for the host to handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Localization;
using Belretor.Desktop.Spelling;
using MediaBrushes = Avalonia.Media.Brushes;

namespace Belretor.Desktop.Views;

/// <summary>The full spelling preferences page: live checking, language and personal words.</summary>
public partial class SpellingSettingsView : UserControl
{
    public event Action<EditorOptions>? OptionsRequested;
    public event Action? ImportRequested, ExportRequested, LicencesRequested;

    /// <summary>
    /// Holds a placeholder word store until Configure supplies the one to show and edit.
    /// </summary>
    private SpellingWords words = new(null);
    /// <summary>
    /// Defaults shown before any SetOptions call; the non-spelling fields pass unchanged through
    /// the with-copies raised on user changes.
    /// </summary>
    private EditorOptions current = new(
        LiveSpelling: false, SpellingLanguage: "en-GB",
        LineHeight: 1.4, FirstLineIndentEm: 0, FontSize: 18,
        FontFamily: "Georgia", ColumnWidth: 656);
    /// <summary>
    /// Set while SetOptions writes to the controls, so the change handlers those writes trigger
    /// return early instead of raising OptionsRequested.
    /// </summary>
    private bool updating;
    private string status = "";

    public SpellingSettingsView()
    {
        InitializeComponent();
        SetOptions(current);
        RefreshWords();
    }

    public void Configure(SpellingWords value)
    {
        words = value;
        RefreshWords();
    }

    public void SetOptions(EditorOptions options)
    {
        updating = true;
        current = options;
        LiveSpellingChoice.IsChecked = options.LiveSpelling;
        SpellingLanguagePicker.ItemsSource = new[] { "English (British)", "English (US)" };
        // Only "en-US" selects index 1; "en-GB" or any other code shows British.
        SpellingLanguagePicker.SelectedIndex = options.SpellingLanguage == "en-US" ? 1 : 0;
        updating = false;
    }

    public void RefreshWords()
    {
        var selected = PersonalWordList.SelectedItem as string;
        // Case-insensitive substring match, so filter "col" keeps "Colour"; an empty or null
        // filter keeps every word.
        PersonalWordList.ItemsSource = words.Words.Where(w => w.Contains(WordFilter.Text ?? "",
            StringComparison.OrdinalIgnoreCase)).ToArray();
        PersonalWordList.SelectedItem = selected;
        // Re-shows any load failure on every refresh, replacing the previous status.
        if (words.LoadError is not null) SetStatus(words.LoadError);
    }

    public void SetStatus(string source)
    {
        // Keeps the untranslated text so RefreshLanguage can translate it again into a new
        // language.
        status = source;
        DictionaryStatus.Text = L10n.T(source);
    }

    public void RefreshLanguage()
    {
        SetOptions(current);
        SetStatus(status);
    }

    public void Run(Action action)
    {
        try
        {
            action();
            RefreshWords();
            SetStatus("Personal dictionary saved on this computer.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // Argument and invalid-operation messages are shown through translation; I/O and
            // access failures get a fixed message.
            SetStatus(exception is ArgumentException or InvalidOperationException
                ? exception.Message
                : "Your dictionary could not be saved. Your previous words are unchanged.");
        }
    }

    private void Options_Changed(object? sender, RoutedEventArgs e)
    {
        if (updating) return;
        // current is not updated here, so later changes build on it until SetOptions replaces it.
        OptionsRequested?.Invoke(current with { LiveSpelling = LiveSpellingChoice.IsChecked == true });
    }
    private void Language_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (updating) return;
        OptionsRequested?.Invoke(current with
        {
            SpellingLanguage = SpellingLanguagePicker.SelectedIndex == 1 ? "en-US" : "en-GB"
        });
    }
    private void Add_Click(object? sender, RoutedEventArgs e)
        => Run(() => { words.Add(PersonalWordText.Text ?? ""); PersonalWordText.Text = ""; });
    private void Word_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marked handled so the text box does not process Enter itself.
        e.Handled = true;
        Add_Click(sender, e);
    }
    private void Remove_Click(object? sender, RoutedEventArgs e)
    {
        if (PersonalWordList.SelectedItem is string word) Run(() => words.Remove(word));
    }
    private void Filter_Changed(object? sender, TextChangedEventArgs e)
    {
        // Skips the refresh if the filter's TextChanged fires before PersonalWordList has been
        // assigned.
        if (PersonalWordList is not null) RefreshWords();
    }
    private void Import_Click(object? sender, RoutedEventArgs e) => ImportRequested?.Invoke();
    private void Export_Click(object? sender, RoutedEventArgs e) => ExportRequested?.Invoke();
    private void Licences_Click(object? sender, RoutedEventArgs e) => LicencesRequested?.Invoke();
}
