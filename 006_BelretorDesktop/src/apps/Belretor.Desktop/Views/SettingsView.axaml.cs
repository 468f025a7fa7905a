/*
 * Hosts the settings page: a section picker shows one of nine panels, and the page relays its
 * child controls' requests to the host through its own events. The host pushes state in through
 * the Configure, Set and Show methods. Each Configure or Set method writes a control while a guard
 * flag is raised, so the change handlers don't echo the host's own value back as a user request.
 * Reporting and AI preference changes are written straight to their preference objects, and the UI
 * is rolled back or given a status message when that write fails.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Appearance;
using Belretor.Desktop.Diagnostics;
using Belretor.Desktop.Cloud;
using Belretor.Desktop.Storage;
using Belretor.Desktop.Updates;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class SettingsView : UserControl
{
    public CloudSyncView CloudControls => CloudSection;

    public event Action<EditorOptions>? EditorOptionsRequested;
    public event Action? TypingPreviewRequested;

    /// <summary>
    /// The editor, spelling and typography panels all receive the same options object; their edits
    /// come back through OptionsRequested, which the constructor forwards as
    /// EditorOptionsRequested.
    /// </summary>
    public void SetEditorOptions(EditorOptions options)
    {
        EditorChoices.SetOptions(options);
        SpellingSettings.SetOptions(options);
        TypographySettings.SetOptions(options);
    }

    public event Action<DeskAction>? CommandRequested;
    public event Action<DeskAppearance>? AppearanceRequested;
    public event Action? IntroductionRequested;
    public event Action<Uri>? LinkRequested;
    public event Action? AgentRequested;

    /// <summary>
    /// While true, change handlers treat control updates as programmatic and skip raising events or
    /// writing preferences.
    /// </summary>
    private bool updatingAppearance;
    private bool updatingReporting;
    private ReportingPreferences reporting = ReportingPreferences.Shared;
    /// <summary>
    /// Placeholder until ConfigureServices supplies the real preferences.
    /// </summary>
    private AgentPreferences agentPreferences = new(null);
    /// <summary>
    /// The last status is kept so RefreshLanguage can show it again.
    /// </summary>
    private LocalizedText aiPreferencesStatus = new LocalizedText("");

    public SettingsView()
    {
        InitializeComponent();
        EditorChoices.OptionsRequested += options => EditorOptionsRequested?.Invoke(options);
        EditorChoices.PreviewRequested += () => TypingPreviewRequested?.Invoke();
        SpellingSettings.OptionsRequested += options => EditorOptionsRequested?.Invoke(options);
        TypographySettings.OptionsRequested += options => EditorOptionsRequested?.Invoke(options);
        // Index 8 is the About panel, which Section_Changed shows for that index.
        SpellingSettings.LicencesRequested += () => SectionPicker.SelectedIndex = 8;
        AppearancePicker.ItemsSource = Enum.GetValues<DeskAppearance>();
        SectionPicker.SelectedIndex = 0;
        // Index 2 is the Library panel.
        CloudSection.LocalBackupRequested += () => SectionPicker.SelectedIndex = 2;
        CloudSection.LinkRequested += uri => LinkRequested?.Invoke(uri);
        AgentsSection.LinkRequested += uri => LinkRequested?.Invoke(uri);
        AgentsSection.AgentRequested += () => AgentRequested?.Invoke();
        UpdatesSection.LinkRequested += uri => LinkRequested?.Invoke(uri);
        // Raises updatingReporting while it sets the checkbox, so the initial value is not written
        // back.
        ConfigureReporting(ReportingPreferences.Shared);
    }

    public void ConfigureServices(AgentPreferences agents, CloudServiceLinks cloud)
    {
        agentPreferences = agents;
        // The text is set before the status refresh, so the save button is compared against the
        // newly supplied saved value and starts disabled.
        AiPreferencesText.Text = agents.WritingPreferences;
        RefreshAiPreferencesStatus(new LocalizedText(""));
        AgentsSection.Configure(agents);
        CloudSection.Configure(cloud);
    }

    public void ConfigureUpdates(DesktopUpdateService updates)
    {
        UpdatesSection.Configure(updates);
    }

    /// <summary>
    /// The Show methods select picker indices; Section_Changed maps index 6 to Updates, 4 to
    /// Agents, 3 to Cloud and 2 to Library.
    /// </summary>
    public void ShowUpdates()
    {
        SectionPicker.SelectedIndex = 6;
    }

    public void ShowAgents()
    {
        SectionPicker.SelectedIndex = 4;
    }

    public void ShowCloud()
    {
        SectionPicker.SelectedIndex = 3;
    }

    public void ShowLibrary()
    {
        SectionPicker.SelectedIndex = 2;
    }

    public void SetLocalDisk(LocalDiskUsageReport report)
    {
        LibraryDiskSummary.Text = LocalDiskUsage.Summary(report);
        LibraryDiskDetail.Text = LocalDiskUsage.Detail(report);
        CloudSection.SetLocalDisk(report);
    }

    public void StopChecks() => AgentsSection.StopChecks();

    /// <summary>
    /// Raises the guard so Appearance_Changed does not report the host's own choice back through
    /// AppearanceRequested.
    /// </summary>
    public void SetAppearance(DeskAppearance choice)
    {
        updatingAppearance = true;
        AppearancePicker.SelectedItem = choice;
        updatingAppearance = false;
    }

    public void RefreshLanguage(DeskAppearance appearance)
    {
        updatingAppearance = true;
        // Reassigning the items makes the picker rebuild them, and the guard stops the reselection
        // from being reported as a user choice.
        AppearancePicker.ItemsSource = Enum.GetValues<DeskAppearance>();
        AppearancePicker.SelectedItem = appearance;
        updatingAppearance = false;
        RefreshAiPreferencesStatus(aiPreferencesStatus);
        CloudSection.RefreshLanguage();
        AgentsSection.RefreshLanguage();
        UpdatesSection.Refresh();
        AboutSection.Refresh();
    }

    public void ConfigureReporting(ReportingPreferences preferences)
    {
        reporting = preferences;
        updatingReporting = true;
        ReportingChoice.IsChecked = preferences.Enabled;
        updatingReporting = false;
    }

    private void Reporting_Changed(object? sender, RoutedEventArgs e)
    {
        // Skips host-driven updates and calls made before the checkbox exists.
        if (updatingReporting || ReportingChoice is null) return;
        try { reporting.SetEnabled(ReportingChoice.IsChecked == true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // When the write fails with a file-access error, the checkbox is reset to the stored
            // value under the guard, so the rollback does not retry the write.
            updatingReporting = true;
            ReportingChoice.IsChecked = reporting.Enabled;
            updatingReporting = false;
        }
    }

    private void Appearance_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Only user selections of a real enum value are forwarded.
        if (!updatingAppearance && AppearancePicker.SelectedItem is DeskAppearance choice) AppearanceRequested?.Invoke(choice);
    }

    private async void Section_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Returns while the panels are not yet assigned.
        if (AppearanceSection is null) return;
        AppearanceSection.IsVisible = SectionPicker.SelectedIndex == 0;
        LibrarySection.IsVisible = SectionPicker.SelectedIndex == 2;
        GuidanceSection.IsVisible = SectionPicker.SelectedIndex == 5;
        CloudSection.IsVisible = SectionPicker.SelectedIndex == 3;
        EditorSection.IsVisible = SectionPicker.SelectedIndex == 1;
        AgentsSection.IsVisible = SectionPicker.SelectedIndex == 4;
        UpdatesSection.IsVisible = SectionPicker.SelectedIndex == 6;
        PrivacySection.IsVisible = SectionPicker.SelectedIndex == 7;
        AboutSection.IsVisible = SectionPicker.SelectedIndex == 8;
        // Scrolls back to the top so a newly shown panel does not open at the previous panel's
        // position.
        SettingsScroll.Offset = default;
        // The agent check runs every time the Agents panel is shown, including through ShowAgents.
        if (AgentsSection.IsVisible) await AgentsSection.CheckAsync();
    }

    private void Command_Click(object? sender, RoutedEventArgs e)
    {
        // Buttons name their action in a string Tag; a missing Tag or one that does not parse to a
        // DeskAction is ignored.
        if (sender is Button { Tag: string name } && Enum.TryParse<DeskAction>(name, out var action))
            CommandRequested?.Invoke(action);
    }

    private void Replay_Click(object? sender, RoutedEventArgs e) => IntroductionRequested?.Invoke();

    private void Support_Click(object? sender, RoutedEventArgs e)
        => LinkRequested?.Invoke(new Uri("https://www.buymeacoffee.com/sample.author"));

    private void AiPreferences_Changed(object? sender, TextChangedEventArgs e)
    {
        if (SaveAiPreferencesButton is null) return;
        // The status clears when the text matches the saved preferences again, and a null text box
        // counts as empty.
        RefreshAiPreferencesStatus((AiPreferencesText.Text ?? "") == agentPreferences.WritingPreferences
            ? new LocalizedText("")
            : L10n.M("Unsaved preferences"));
    }

    private void SaveAiPreferences_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            agentPreferences.SetWritingPreferences(AiPreferencesText.Text ?? "");
            RefreshAiPreferencesStatus(L10n.M("Preferences saved on this computer."));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Save errors from file access or argument checks appear in the status line instead of
            // escaping the click handler.
            RefreshAiPreferencesStatus(L10n.M("Your AI preferences could not be saved. Try again."));
        }
    }

    private void RefreshAiPreferencesStatus(LocalizedText status)
    {
        aiPreferencesStatus = status;
        AiPreferencesStatus.Text = status.ToString();
        // The status line is hidden whenever the message is empty.
        AiPreferencesStatus.IsVisible = AiPreferencesStatus.Text.Length > 0;
        // After a save, the button state is worked out again from WritingPreferences.
        SaveAiPreferencesButton.IsEnabled = (AiPreferencesText.Text ?? "") != agentPreferences.WritingPreferences;
    }
}
