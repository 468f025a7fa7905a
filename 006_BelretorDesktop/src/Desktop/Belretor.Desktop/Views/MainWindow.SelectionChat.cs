/*
 * Connects the selection chat panel to the editor and the desk, builds the editor's context menu
 * from the current desk state, and opens the chat for a selected passage or for series guidance.
 * InitialiseSelection hands the chat its callbacks for capturing passages and applying agent
 * output, creates the single selectionMenu, and subscribes tunnelling pointer and key handlers;
 * the Closed handlers remove the desk and preference subscriptions again. Series guidance requests
 * take a version from guidanceNavigation and re-check it after every await, so a request that has
 * been superseded, or whose navigation has changed, stops without opening anything.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using AvaloniaEdit.Editing;
using CommunityToolkit.Mvvm.Input;
using Belretor.Core.Library;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop;

public partial class MainWindow
{
    private void InitialiseSelection()
    {
        selectionLibrary = desk.Library;
        selectionBook = desk.Book?.Id;
        SelectionChat.Configure(agentPreferences);
        agentPreferences.Changed += ConfigureSelectionChat;
        SelectionChat.ContextAttachmentRequested += () => _ = OpenSelectionChatAsync(DeskAction.AskBelretor);
        SelectionChat.CaptureSelectedPassage = CapturePassage;
        SelectionChat.RouteRequest = ResolveChatRouteAsync;
        // When there is no passage selection, the chat falls back to CaptureChatPassage for the
        // whole chapter.
        SelectionChat.CaptureCurrentChapter = () => CapturePassage() ?? CaptureChatPassage();
        var refreshQueued = false;
        Editor.TextArea.SelectionChanged += SelectionChanged;
        SelectionChat.ApplyContinuation = ApplyAgentContinuation;
        SelectionChat.ApplyChapterBody = ApplyAgentChapterBodyAsync;
        SelectionChat.ApplyManuscript = ApplyManuscript;
        ToolsTabs.SelectionChanged += SelectionTabChanged;
        SelectionChat.SettingsRequested += OpenContinuityAgentSettings;
        // References are refreshed after every save, but the chat tab is brought forward only
        // while the chat still holds accepted references.
        SelectionChat.ReferenceAccepted += () =>
        {
            RefreshAfterReferenceSave();
            if (!SelectionChat.HasAcceptedReferences) return;
            toolsVisible = true;
            ToolsTabs.SelectedItem = ChatTab;
            ApplyPanes();
            ScheduleWorkspaceSave();
        };
        SelectionChat.PrepareAccept = PrepareChatAcceptanceAsync;
        // One ContextMenu is reused, and RefreshSelectionMenu replaces its items, because each
        // item's enabled state is fixed when the item is built.
        selectionMenu = new ContextMenu();
        Editor.ContextMenu = selectionMenu;
        selectionMenu.Opening += SelectionMenuOpening;
        // Tunnel routing lets these handlers see pointer and key events before the editor handles
        // them.
        Editor.AddHandler(PointerPressedEvent, SelectionPointerPressed, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        Editor.AddHandler(KeyDownEvent, SelectionKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        desk.PropertyChanged += DeskPropertyChanged;
        Closed += (_, _) => desk.PropertyChanged -= DeskPropertyChanged;
        Closed += (_, _) => agentPreferences.Changed -= ConfigureSelectionChat;
        RefreshSelectionLabels();
        RefreshSelectionMenu();
    }

    private void ConfigureSelectionChat() => SelectionChat.Configure(agentPreferences);

    private void RefreshSelectionLabels() => ChatTab.Header = L10n.T("Chat");

    /// <summary>
    /// The agent actions need a capturable passage, an idle desk with no conflict, and a writable,
    /// visible editor. Move to Bench only needs a non-empty, non-rectangular selection in a
    /// chapter. Copy is allowed even when the editor is read-only.
    /// </summary>
    private void RefreshSelectionMenu()
    {
        menuPassage = CapturePassage();
        bool apply = menuPassage is not null && !desk.Busy && !desk.HasConflict && !Editor.IsReadOnly &&
            DeskGrid.IsVisible;
        var items = new List<Control>();
        AddSpellingMenu(items);
        void Action(string id, DeskAction action, bool enabled) => items.Add(
            new MenuItem { Header = L10n.T(id), IsEnabled = enabled, Command = new RelayCommand(async () => await ExecuteAsync(action)) });
        Action("Ask Belretor", DeskAction.AskBelretor, apply);
        Action("Extract Character…", DeskAction.ExtractCharacter, apply);
        Action("Update Character…", DeskAction.UpdateCharacter, apply);
        Action("Extract Lore…", DeskAction.ExtractLore, apply);
        Action("Update Lore…", DeskAction.UpdateLore, apply);
        items.Add(new Separator());
        Action("Move to Bench", DeskAction.MoveSavedPassage,
            desk.HasChapter && !desk.Busy && !desk.HasConflict && !Editor.IsReadOnly &&
            Editor.SelectionLength > 0 && Editor.TextArea.Selection is not RectangleSelection);
        items.Add(new Separator());
        bool editable = desk.HasChapter && !desk.Busy && !desk.HasConflict && !Editor.IsReadOnly;
        void Native(string id, bool enabled, Action action) => items.Add(
            new MenuItem { Header = L10n.T(id), IsEnabled = enabled, Command = new RelayCommand(action) });
        Native("Undo", editable && Editor.CanUndo, () => Editor.Undo());
        Native("Redo", editable && Editor.CanRedo, () => Editor.Redo());
        Native("Cut", editable && Editor.SelectionLength > 0, () => Editor.Cut());
        Native("Copy", Editor.SelectionLength > 0, () => Editor.Copy());
        Native("Paste", editable, () => Editor.Paste());
        Native("Select all", desk.HasChapter, () => Editor.SelectAll());
        selectionMenu.ItemsSource = items;
    }

    /// <summary>
    /// A passage captured from a different library or book than the one now on the desk is ignored.
    /// Opening the chat shows the tools pane and, on windows narrower than 1,180 pixels, hides the
    /// chapters pane.
    /// </summary>
    private async Task OpenSelectionChatAsync(DeskAction action,
        LocalPassageContext? captured = null, bool preserveQuestion = false)
    {
        if (desk.Busy || desk.HasConflict || Editor.IsReadOnly ||
            desk.Library is not { } library || !DeskGrid.IsVisible) return;
        var passage = captured ?? CapturePassage();
        if (passage is null || passage.LibraryId != library.Info.Id ||
            passage.BookId != desk.Book?.Id) return;
        if (focusMode) focusMode = false;
        toolsVisible = true;
        if (Bounds.Width < 1_180) chaptersVisible = false;
        ApplyPanes();
        // The handler is detached while the tab is switched, so SelectionTabChanged does not react
        // to this programmatic selection.
        ToolsTabs.SelectionChanged -= SelectionTabChanged;
        ToolsTabs.SelectedItem = ChatTab;
        ToolsTabs.SelectionChanged += SelectionTabChanged;
        selectionLibrary = library;
        selectionBook = passage.BookId;
        // Maps the action to a mode string; any other action, including AskBelretor, becomes
        // "ask".
        await SelectionChat.AttachAsync(library, passage, action switch
        {
            DeskAction.ExtractCharacter => "extract-character",
            DeskAction.UpdateCharacter => "update-character",
            DeskAction.ExtractLore => "extract-lore",
            DeskAction.UpdateLore => "update-lore",
            _ => "ask"
        }, preserveQuestion);
    }

    private void InitialiseSeriesGuidance()
    {
        Bookshelf.GuidanceRequested += series => _ = OpenSeriesGuidanceAsync(series);
        SeriesWorkspace.GuidanceRequested += series => _ = OpenSeriesGuidanceAsync(series);
        // The guidance view treats a library as its own only while the window is not closing and
        // that library is still the desk's.
        seriesGuidance.OwnsLibrary = source => !closing && ReferenceEquals(source, desk.Library);
        seriesGuidance.CloseRequested += async () =>
        {
            if (ReferenceEquals(reportWindow?.Body, seriesGuidance)) await CloseReportAsync();
        };
        // Incrementing guidanceNavigation on close makes every in-flight guidance request fail its
        // StillRequested check.
        Closed += (_, _) => { guidanceNavigation++; seriesGuidance.Abandon(); };
    }

    private async Task OpenSeriesGuidanceAsync(System.Guid seriesId)
    {
        if (desk.Library is not { } library || desk.Busy) return;
        var Current = CaptureSupportingNavigation();
        var version = ++guidanceNavigation;
        bool StillRequested() => version == guidanceNavigation && Current();
        void ReportClosed(object? sender, EventArgs e)
        {
            if (StillRequested()) seriesGuidance.Abandon();
        }
        try
        {
            // The book index and the series workspace are asked in turn whether they can be left,
            // then any open report is closed; any refusal ends the request.
            if (!await bookIndex.CanLeaveAsync() ||
                !await CanLeaveSeriesWorkspaceAsync() ||
                !StillRequested() ||
                !await CloseReportAsync()) return;
            if (closing || !ReferenceEquals(library, desk.Library) || version != guidanceNavigation) return;
            // Navigation is captured again after the prompts and the report close, so later checks
            // compare against the state they left behind.
            Current = CaptureSupportingNavigation();
            string overall = agentPreferences.WritingPreferences;
            // Single throws if the series is missing, and the catch below turns that into a notice
            // only while the request is still current.
            var series = (await library.ListSeriesAsync()).Single(x => x.Id == seriesId);
            if (!StillRequested()) return;
            await seriesGuidance.OpenAsync(library, series, overall);
            if (!StillRequested()) return;
            ShowReportSurface(seriesGuidance, L10n.T("Series AI guidance"), null, seriesGuidance.CanLeaveAsync);
            // If the report window closes while this request is still current, the guidance
            // session is abandoned.
            reportWindow!.Closed += ReportClosed;
        }
        catch (Exception exception)
        {
            if (StillRequested()) desk.SetNotice(L10n.Error(exception));
        }
    }
}
