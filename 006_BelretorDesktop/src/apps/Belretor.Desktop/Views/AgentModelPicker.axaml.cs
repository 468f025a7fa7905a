/*
 * A user control for choosing the model for one provider. It offers a provider default entry, one
 * entry per known model, and a free-text entry for any other model. Configure binds the provider
 * and preferences, and SetModels swaps in a new list while keeping the current selection. Any edit
 * marks the choice unsaved until Save stores it through the preferences and reloads the list from
 * them. The changing flag stops list rebuilds from being treated as user edits.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class AgentModelPicker : UserControl
{
    private AgentPreferences preferences = new(null);
    /// <summary>
    /// True only while SetChoices rebuilds the list, so the change handlers ignore the events this
    /// raises.
    /// </summary>
    private bool changing;
    private string provider = "codex";
    private IReadOnlyList<AgentModel> models = [];
    private LocalizedText status = new("");

    public AgentModelPicker()
    {
        InitializeComponent();
        Configure(provider, preferences);
    }

    public void Configure(string id, AgentPreferences value)
    {
        provider = id;
        preferences = value;
        SetChoices(preferences.ModelFor(id), false);
        SetStatus(new LocalizedText(""));
    }

    public void SetModels(IReadOnlyList<AgentModel> values)
    {
        // With the custom entry selected, the typed text counts as the current value; otherwise
        // the selected entry's Id does.
        var current = ModelPicker.SelectedItem is Choice choice && choice.Custom
            ? CustomModelText.Text : (ModelPicker.SelectedItem as Choice)?.Id;
        // The custom entry stays selected unless its text equals the saved model and the new list
        // contains it; in that case the matching list entry is selected instead.
        var custom = ModelPicker.SelectedItem is Choice {Custom: true} &&
                     (current != preferences.ModelFor(provider) ||
                      !values.Any(m => m.Id == current));
        models = values;
        SetChoices(current, custom);
        SetStatus(status);
    }

    public void RefreshLanguage() => SetModels(models);

    private void SetChoices(string? current, bool custom)
    {
        changing = true;
        // The default entry comes first and the custom entry last, and the selection below relies
        // on indexes 0 and ^1.
        Choice[] choices =
        [
            new(null), ..models.Select(m => new Choice(m.Id, m.Name)),
            new(null, Custom: true)
        ];
        ModelPicker.ItemsSource = choices;
        // A saved model that is not in the list falls back to the custom entry, with its ID shown
        // in the text box.
        ModelPicker.SelectedItem = custom
            ? choices[^1]
            : current is null
                ? choices[0]
                : choices.FirstOrDefault(c => c.Id == current) ?? choices[^1];
        CustomModelText.Text = current ?? "";
        changing = false;
        Update();
    }

    private void Model_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (changing) return;
        SetStatus(L10n.M("Unsaved model choice"));
        Update();
    }

    private void Custom_Changed(object? sender, TextChangedEventArgs e)
    {
        // SaveModelButton may still be null when this event fires, so it is checked first.
        if (!changing && SaveModelButton is not null)
        {
            SetStatus(L10n.M("Unsaved model choice"));
            Update();
        }
    }

    private void Update()
    {
        if (ModelPicker.SelectedItem is not Choice choice) return;
        CustomModelText.IsVisible = choice.Custom;
        var value = (choice.Custom ? CustomModelText.Text?.Trim() : choice.Id);
        // A blank custom value keeps Save enabled so that clicking it shows the validation
        // message.
        SaveModelButton.IsEnabled = (choice.Custom && string.IsNullOrWhiteSpace(value)) ||
                                    value != preferences.ModelFor(provider);
        // Only the unsaved notice is cleared; saved and error messages stay.
        if (!SaveModelButton.IsEnabled && status.Source == "Unsaved model choice") 
            SetStatus(new LocalizedText(""));
    }

    private void Save_Click(object? sender, RoutedEventArgs e)
    {
        if (ModelPicker.SelectedItem is not Choice choice) return;
        var selected = choice.Custom ? CustomModelText.Text?.Trim() : choice.Id;
        if (choice.Custom && string.IsNullOrWhiteSpace(selected))
        {
            SetStatus(L10n.M("Enter a model ID of up to 256 characters, without spaces."));
            return;
        }
        try
        {
            preferences.SetModel(provider, selected);
            // Rebuilds from the stored value so the picker shows what was actually saved.
            SetChoices(preferences.ModelFor(provider), false);
            SetStatus(L10n.M("Model choice saved."));
        }
        catch (ArgumentException)
        {
            SetStatus(L10n.M("Enter a model ID of up to 256 characters, without spaces."));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetStatus(L10n.M("The model choice could not be saved. Try again."));
        }
    }

    private void SetStatus(LocalizedText value)
    {
        // The text is kept so that SetModels and RefreshLanguage can show it again in the current
        // language.
        status = value;
        ModelStatus.Text = value.ToString();
    }

    private sealed record Choice(string? Id, string? Name = null, bool Custom = false)
    {
        public override string ToString() => Custom ? L10n.T("Other model…") :
            Id is null ? L10n.T("Provider default") : Name ?? Id;
    }
}
