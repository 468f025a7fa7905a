/*
 * Loads one series' AI guidance text from a library, lets the user edit it, and saves it back.
 * OpenAsync and Save_Click each capture the generation counter and re-check it with Current after
 * every await. Results from a superseded open, from work after Abandon, or from a library the host
 * no longer owns are dropped. The Save button is enabled only while the text differs from the last
 * loaded or saved record and nothing is running. CanLeaveAsync asks before discarding edits.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class SeriesGuidanceView : UserControl
{
    private ILocalLibrary? library;
    private LocalSeriesGuidance? saved;
    private LocalizedText? status;
    /// <summary>
    /// Raised by every OpenAsync and by Abandon, so async work that captured an older value stops
    /// touching the view.
    /// </summary>
    private long generation;
    private string? overall = "";

    public SeriesGuidanceView()
    {
        InitializeComponent();
        LiveTranslation.Observe(this, RefreshLanguage);
    }

    public Guid? SeriesId { get; private set; }
    public bool IsBusy { get; private set; }
    public Func<ILocalLibrary, bool>? OwnsLibrary { get; set; }
    public event Action? CloseRequested;

    /// <summary>
    /// False until a record is loaded, so an untouched empty editor never counts as unsaved; a null
    /// Text compares as "".
    /// </summary>
    private bool Dirty => saved != null && (SeriesGuidanceText.Text ?? "") != saved.Text;

    public async Task OpenAsync(ILocalLibrary source, LocalSeries series, string? overallPreferences)
    {
        if (source is not ILocalSeriesGuidanceLibrary guidanceLibrary)
            throw new NotSupportedException("This library cannot save series AI guidance.");
        // Incrementing before the await makes a slower earlier open stale once a newer open
        // starts.
        var version = ++generation;
        library = source;
        SeriesId = series.Id;
        IsBusy = true;
        UpdateControls();
        try
        {
            var guidance = await guidanceLibrary.GetSeriesGuidanceAsync(series.Id);
            // A stale call also skips the finally's IsBusy reset, leaving that to the newer call.
            if (!Current(source, version)) return;
            guidance.Validate();
            if (guidance.SeriesId != series.Id)
                throw new InvalidDataException("The series AI guidance belongs to another series.");
            saved = guidance;
            overall = overallPreferences;
            status = null;
            GuidanceSeriesTitle.Text = series.Title;
            OverallGuidanceDisclosure.IsExpanded = false;
            SeriesGuidanceText.Text = guidance.Text;
            RefreshLanguage();
        }
        finally { if (Current(source, version)) { IsBusy = false; UpdateControls(); } }
    }

    /// <summary>
    /// With no OwnsLibrary callback set, the library is treated as still owned.
    /// </summary>
    private bool Current(ILocalLibrary source, long version) =>
        version == generation && library == source && (OwnsLibrary?.Invoke(source) ?? true);

    public void Abandon()
    {
        generation++;
        library = null;
        IsBusy = false;
    }

    private void RefreshLanguage()
    {
        OverallGuidanceText.Text = string.IsNullOrEmpty(overall) ? L10n.T("None") : overall;
        GuidanceStatus.Text = status?.ToString() ?? "";
        UpdateControls();
    }

    private void UpdateControls()
    {
        // Returns early while the named controls do not exist yet.
        if (SaveGuidanceButton == null) return;
        SaveGuidanceButton.IsEnabled = !IsBusy && Dirty;
        CancelGuidanceButton.IsEnabled = SeriesGuidanceText.IsEnabled = !IsBusy;
    }

    private void Guidance_Changed(object? sender, Avalonia.Controls.TextChangedEventArgs e)
    {
        status = null;
        if (GuidanceStatus != null) GuidanceStatus.Text = "";
        UpdateControls();
    }

    private async void Save_Click(object? sender, RoutedEventArgs e)
    {
        if (IsBusy || !Dirty || saved == null || library is not ILocalSeriesGuidanceLibrary guidanceLibrary
            || library is not { } owner) return;
        // Save reads but does not raise the counter, so an open or Abandon during the save
        // discards its result and status.
        var version = generation;
        if (!Current(owner, version)) return;
        var text = SeriesGuidanceText.Text ?? "";
        // Copies the loaded record, keeping its SeriesId and other fields, and replaces only Text.
        var guidance = saved with { Text = text };
        IsBusy = true;
        UpdateControls();
        try
        {
            guidance.Validate();
            var result = await guidanceLibrary.SaveSeriesGuidanceAsync(guidance);
            if (!Current(owner, version)) return;
            saved = result;
            status = L10n.M("Saved");
        }
        catch (Exception error) { if (Current(owner, version)) status = L10n.Error(error); }
        finally { if (Current(owner, version)) { IsBusy = false; RefreshLanguage(); } }
    }

    public async Task<bool> CanLeaveAsync()
    {
        if (IsBusy) return false;
        // Dirty text with no Window to host the dialog returns false, so leaving is refused.
        return !Dirty || (TopLevel.GetTopLevel(this) is Window owner && await DeskDialogs.ConfirmAsync(
            owner, L10n.T("Unsaved AI guidance"),
            L10n.T("Discard your unsaved changes to this series guidance?"),
            L10n.T("Discard changes")));
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        if (IsBusy) return;
        // Resets the editor to the saved text, which also makes Dirty false before closing.
        SeriesGuidanceText.Text = saved?.Text ?? "";
        CloseRequested?.Invoke();
    }
}
