/*
 * Runs a four-step introduction panel (writing, appearance, editor, library) that shows one step
 * at a time and turns button clicks into events for the host to act on. The host pushes current
 * choices back through SetAppearance, SetReporting and SetEditorOptions. SetStep holds all
 * visibility and label state, so every navigation goes through it.
 */
using Avalonia.Input;
using Avalonia.Interactivity;
using Belretor.Desktop.Appearance;
using Belretor.Desktop.Editing;
using Avalonia.Controls;

namespace Belretor.Desktop.Views;

public partial class IntroductionView : UserControl
{
    public event Action? Skipped;
    public event Action? CreateLibraryRequested;
    public event Action? OpenLibraryRequested;
    public event Action<DeskAppearance>? AppearanceRequested;
    public event Action<EditorOptions>? EditorOptionsRequested;
    public event Action? TypingPreviewRequested;
    public event Action<bool>? ReportingConfirmed;
    public bool ReportingOn => ReportingChoice.IsChecked == true;
    public void SetReporting(bool enabled) => ReportingChoice.IsChecked = enabled;
    public void SetEditorOptions(EditorOptions options) => EditorChoices.SetOptions(options);
    public int Step { get; private set; }
    public IntroductionView()
    {
        InitializeComponent();
        // Forwards the editor panel's events so the host subscribes only to this view.
        EditorChoices.OptionsRequested += options => EditorOptionsRequested?.Invoke(options);
        EditorChoices.PreviewRequested += () => TypingPreviewRequested?.Invoke();
        SetStep(0);
    }
    public void Restart() => SetStep(0);
    /// <summary>
    /// Re-running SetStep re-translates the Continue button text for the same step.
    /// </summary>
    public void RefreshLanguage() => SetStep(Step);
    public void SetAppearance(DeskAppearance choice)
    {
        SystemChoice.Classes.Set("active", choice == DeskAppearance.System);
        LightChoice.Classes.Set("active", choice == DeskAppearance.Light);
        DarkChoice.Classes.Set("active", choice == DeskAppearance.Dark);
        // Keeps the accessible description in step with the highlighted choice.
        ChoiceAccessibility.ContentDescription(SystemChoice, choice == DeskAppearance.System);
        ChoiceAccessibility.ContentDescription(LightChoice, choice == DeskAppearance.Light);
        ChoiceAccessibility.ContentDescription(DarkChoice, choice == DeskAppearance.Dark);
    }
    private void SetStep(int step)
    {
        // Clamping keeps Back from step 0 at 0 rather than -1.
        Step = Math.Clamp(step, 0, 3);
        WritingStep.IsVisible = Step == 0;
        AppearanceStep.IsVisible = Step == 1;
        EditorStep.IsVisible = Step == 2;
        LibraryStep.IsVisible = Step == 3;
        WritingStepLabel.Classes.Set("muted", Step != 0);
        AppearanceStepLabel.Classes.Set("muted", Step != 1);
        EditorStepLabel.Classes.Set("muted", Step != 2);
        LibraryStepLabel.Classes.Set("muted", Step != 3);
        BackButton.IsVisible = Step > 0;
        // The last step has no Continue; its library buttons end the introduction.
        ContinueButton.IsVisible = Step < 3;
        ContinueButton.Content = Step == 0 ? Localization.L10n.T("Get started") : Localization.L10n.T("Continue");
    }
    private void Continue_Click(object? sender, RoutedEventArgs e)
    {
        // Raised each time step 0 is left forward, so going back and forward again raises it
        // again.
        if (Step == 0) ReportingConfirmed?.Invoke(ReportingOn);
        SetStep(Step + 1);
        // Focus is set after SetStep has made the library step visible.
        if (Step == 3) CreateLibraryButton.Focus();
    }
    private void Back_Click(object? sender, RoutedEventArgs e) => SetStep(Step - 1);
    /// <summary>
    /// Skip also confirms the reporting choice, so the host gets it on either path.
    /// </summary>
    private void Skip_Click(object? sender, RoutedEventArgs e) { ReportingConfirmed?.Invoke(ReportingOn); Skipped?.Invoke(); }
    private void CreateLibrary_Click(object? sender, RoutedEventArgs e) => CreateLibraryRequested?.Invoke();
    private void OpenLibrary_Click(object? sender, RoutedEventArgs e) => OpenLibraryRequested?.Invoke();
    private void Appearance_Click(object? sender, RoutedEventArgs e)
    {
        // The button Tag must parse as a DeskAppearance name; otherwise nothing is raised.
        if (sender is Button { Tag: string tag } && Enum.TryParse(tag, out DeskAppearance choice)) AppearanceRequested?.Invoke(choice);
    }
}
