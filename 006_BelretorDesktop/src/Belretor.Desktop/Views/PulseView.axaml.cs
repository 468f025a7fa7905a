/*
 * Handles the view's button, selection and expand events. Navigation and new-point actions first
 * await CanLeaveAsync and go ahead only when it returns true. Analysis and retry requests are
 * raised only when a book is loaded, the agent is available and no analysis is running. Choosing a
 * history run clears the point editor, switches run and renders it. Decision history and original
 * output panels are built on first open only.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class PulseView : UserControl
{
    private static readonly string[] Tracks = ["tension", "momentum", "excitement", "dread"];

    private async void Bookshelf(object? _, RoutedEventArgs _2)
    {
        if (await CanLeaveAsync())
            BookshelfRequested?.Invoke();
    }

    private async void Writing(object? _, RoutedEventArgs _2)
    {
        if (await CanLeaveAsync())
            WritingRequested?.Invoke();
    }

    private void Setup(object? _, RoutedEventArgs _2) => AgentSetupRequested?.Invoke();
    private void Stop(object? _, RoutedEventArgs _2) => StopRequested?.Invoke();
    private void Analyse(object? _, RoutedEventArgs _2)
    {
        if (book is not null && agentAvailable && !analysisRunning)
            PulseAnalysisRequested?.Invoke(book);
    }

    private void Retry(object? _, RoutedEventArgs _2)
    {
        if (book is not null && run is not null && agentAvailable && !analysisRunning)
            AnalysisRetryRequested?.Invoke(book, run.Id);
    }

    private async void ChooseHistory(object? _, SelectionChangedEventArgs _2)
    {
        // The changing flag is set while code restores the selection, so the SelectionChanged that
        // this restore raises is ignored instead of asking to leave again.
        if (changing || PulseRuns.SelectedItem is not RunChoice choice)
            return;
        if (!await CanLeaveAsync())
        {
            changing = true;
            // When leaving is refused, the entry for the current run is reselected; if no entry
            // matches, FirstOrDefault gives null and the selection is cleared.
            PulseRuns.SelectedItem = PulseRuns.Items.OfType<RunChoice>().FirstOrDefault(c =>
                c.Run.Id == run?.Id);
            changing = false;
            return;
        }
        historySelectionVersion++;
        LoadPoint(null);
        run = choice.Run;
        await RenderAsync();
    }

    private void OpenDecisionHistory(object? _, CancelRoutedEventArgs _2)
    {
        // An empty panel means it has not been built yet, so reopening it does not render its
        // content a second time.
        if (PulseDecisionHistory.Children.Count == 0)
            RenderDecisionHistory();
    }

    private void OpenOriginalOutput(object? _, CancelRoutedEventArgs _2)
    {
        if (PulseOriginalOutput.Children.Count == 0)
            LoadOriginalOutputPage();
    }

    private void Reanchor(object? _, RoutedEventArgs _2)
    {
        reanchorPoint = true;
        ReanchorPointButton.IsEnabled = false;
        LiveTranslation.SetText(PulseStatus, () => L10n.T("This point will use the chosen position in the current saved chapter."));
    }

    private async void Save(object? _, RoutedEventArgs _2) => await SavePointAsync();

    private async void NewPoint(object? _, RoutedEventArgs _2)
    {
        if (await CanLeaveAsync())
        {
            LoadPoint(null);
            FocusPointEditor();
        }
    }
}
