/*
 * Reloads the continuity view for the current series by fetching bible entries, books and timeline
 * events, then rebuilding the controls for the active area and selecting an entry. After each
 * await, the delegate from CaptureViewOwner is checked, and the reload stops if it returns false.
 * Loaded data is written to fields only after all three loads pass that check. Rendering of the
 * timeline, runs, proposals and knowledge follows the selection load.
 */
#pragma warning disable CS0067, CS0114, CS0162, CS0169, CS0219, CS0414, CS1998
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Belretor.Core.Library;
using Belretor.Desktop.Agents;
using Belretor.Desktop.Localization;
using Belretor.Desktop.ViewModels;
using Belretor.Persistence.Sqlite;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Window = Avalonia.Controls.Window;
namespace Belretor.Desktop.Views;
public partial class ContinuityView : UserControl
{
    /// <summary>
    /// selectId picks the entry or event to select after reload; when it is null or matches
    /// nothing, the first listed item is selected.
    /// </summary>
    private async Task ReloadAsync(Guid? selectId)
    {
        if (library is null || seriesId == Guid.Empty) return; // closed: SelectSeries(Guid.Empty)
        var capture = CaptureViewOwner();
        // Series and continuity are copied into locals so every load below uses the values present
        // when the reload began.
        var series = seriesId;
        var continuity = this.continuity;
        var references = await library.ListBibleEntriesAsync(series);
        if (!capture()) return;
        var bookItems = await library.ListBooksAsync();
        if (!capture()) return;
        // Without a continuity source the timeline is empty rather than skipped.
        var eventsResult = continuity is null ? Array.Empty<LocalTimelineEvent>() : await continuity.ListTimelineEventsAsync(series);
        if (!capture()) return;
        this.references = references;
        this.books = bookItems.Where(b => b.SeriesId == series).OrderBy(b => b.SortOrder).ToArray();
        // Sorting ties on SortOrder by Id keeps the event order stable between reloads.
        this.events = eventsResult.OrderBy(e => e.SortOrder).ThenBy(e => e.Id).ToArray();
        // changing stays true while controls are repopulated and is cleared before
        // LoadSelectionAsync runs.
        changing = true;
        LiveTranslation.SetText(ContinuityAreaTitle, () => L10n.T(area switch { "timeline" => "Timeline", "lore" => "Lore", _ => "Characters" }));
        TimelinePanel.IsVisible = area == "timeline";
        // Kind and Aliases appear for characters and lore, but Kind is editable only for lore.
        Kind.IsVisible = Aliases.IsVisible = area != "timeline";
        Kind.IsEnabled = area == "lore";
        When.IsVisible = EventLinks.IsVisible = area == "timeline";
        LiveTranslation.SetPlaceholder(Search, () => area == "timeline" ? "Search this timeline" : area == "lore" ? "Search this lore" : "Search this characters");
        LiveTranslation.SetContent(NewButton, () => area == "timeline" ? "New event" : area == "lore" ? "New lore" : "New character");
        LiveTranslation.SetContent(SaveButton, () => area == "timeline" ? "Save event" : area == "lore" ? "Save lore" : "Save character");
        // Any area other than characters or lore marks the timeline button active, so exactly one
        // button gets the class.
        foreach (var button in new[] { ContinuityCharactersButton, ContinuityLoreButton, ContinuityTimelineButton }) button.Classes.Set("active", button == (area == "characters" ? ContinuityCharactersButton : area == "lore" ? ContinuityLoreButton : ContinuityTimelineButton));
        // Index 0 is a placeholder with a null id, and SelectedIndex resets to it.
        SourceBook.ItemsSource = new SourceChoice[] { new(null, "Choose a book") }.Concat(books.Select(b => new SourceChoice(b.Id, b.Title))).ToArray();
        SourceBook.SelectedIndex = 0;
        EventBook.ItemsSource = new SourceChoice[] { new(null, "No book") }.Concat(books.Select(b => new SourceChoice(b.Id, b.Title))).ToArray();
        Filter();
        // If Entries is empty, selected is null.
        object? selected = Entries.Items.Cast<object>().FirstOrDefault(item => selectId is not null && (item is LocalBibleEntry reference && reference.Id == selectId || item is LocalTimelineEvent timelineEvent && timelineEvent.Id == selectId)) ?? Entries.Items.Cast<object>().FirstOrDefault();
        Entries.SelectedItem = selected;
        changing = false;
        await LoadSelectionAsync(selected);
        if (!capture()) return;
        RenderTimeline();
        await RenderTimelineRunsAsync();
        // No check follows the last render because nothing after it touches the view.
        if (!capture()) return;
        await RenderProposalsAsync();
        if (!capture()) return;
        await RenderKnowledgeAsync();
    }
}
