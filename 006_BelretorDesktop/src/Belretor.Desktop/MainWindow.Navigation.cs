/*
 * Drives the spelling pane, fills spelling-suggestion menus, preloads other chapters' text for the
 * reference roll, attaches chat scopes and routes book-area requests. Each async method captures
 * state before awaiting, such as the spelling scope, the roll ticket, the book id or the spelling
 * language. It checks that state again afterwards and drops the result if the user has moved on.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;
using Belretor.Desktop.Spelling;
namespace Belretor.Desktop;
public partial class MainWindow : Window
{
async Task FocusSpellingAsync()
{
if(!desk.HasChapter || desk.Busy || !DeskGrid.IsVisible)return;
var scope=CurrentSpellingScope;
// The layout is saved only when the tab is first shown, so later calls don't overwrite it with the
// spelling layout.
if(!SpellingTab.IsVisible)
{
toolsBeforeSpelling=toolsVisible;
chaptersBeforeSpelling=chaptersVisible;
focusBeforeSpelling=focusMode;
tabBeforeSpelling=ToolsTabs.SelectedItem;
}
spellingIndex=0;
suggestionTarget=null;
focusMode=false;
toolsVisible=true;
// Windows narrower than 1180 pixels hide the chapter list to make room for the tools pane.
if(Bounds.Width<1180)chaptersVisible=false;
SpellingTab.IsVisible=true;
ApplyPanes();
ToolsTabs.SelectedItem=SpellingTab;
UpdateSpellingPresentation();
await ScanSpellingAsync().ConfigureAwait(true);
if(spellingClosed)return;
// The scan awaits, so the chapter or tab may have changed. In that case no word is selected.
if(scope!=CurrentSpellingScope||!SpellingTab.IsVisible)return;
SelectSpellingWord();
// Focus is posted at Loaded priority so the list exists after layout. The conditions are checked
// again because the tab can close before the post runs.
Dispatcher.UIThread.Post(()=>{if(!spellingClosed&&SpellingTab.IsVisible&&ReferenceEquals(ToolsTabs.SelectedItem,SpellingTab))SpellingPanel.FindControl<ListBox>("SuggestionList")?.Focus();},DispatcherPriority.Loaded);
}
async Task LoadSuggestionsAsync(SpellingIssue issue,(Guid?,Guid?) scope,MenuItem menu)
{
try
{
var language=editorPreferences.Current.SpellingLanguage;
// Suggestions are computed off the UI thread. The captured language lets a language change during
// the lookup discard the stale list.
var suggestions=await Task.Run(()=>SpellingSuggestions(language,issue)).ConfigureAwait(true);
if(spellingClosed||scope!=CurrentSpellingScope||!spellingSession.IsCurrent(issue,Editor.Text)||language!=editorPreferences.Current.SpellingLanguage)return;
menu.ItemsSource=suggestions.Count!=0?suggestions.Select(suggestion=>SuggestionMenuItem(issue,scope,suggestion)).ToArray():new[]{new MenuItem{Header=L10n.T("No suggestions"),IsEnabled=false}};
}
catch(Exception ex) when(ex is IOException or ArgumentException or InvalidOperationException)
{
// Only these three exception types disable the menu. Any other exception propagates.
menu.IsEnabled=false;
}
}
async Task RollReferenceTextAsync(int ticket)
{
var library=desk.Library;
var book=desk.Book?.Id;
// When the ticket no longer equals rollTicket, the loop stops and no roll is arranged.
if(library is null||book is null||ticket!=rollTicket)return;
var chapters=desk.Chapters.ToArray();
foreach(var chapter in chapters)
{
if(ticket!=rollTicket||desk.Book?.Id!=book)return;
// The chapter open in the session is not read from the library.
if(chapter.Id==desk.Session?.Current?.Id)continue;
var stored=await library.ReadChapterAsync(chapter.Id).ConfigureAwait(true);
// Checked again after every read, because the book or ticket may change while it awaits.
if(ticket!=rollTicket||desk.Book?.Id!=book)return;
rollBodies[stored.Id]=stored.BodyMarkdown;
}
if(ticket==rollTicket&&!closing)ArrangeRoll();
}
async Task AttachRequestedScopeAsync(string kind)
{
var library=desk.Library;
if(library is null||SelectionChat.IsRunning)return;
if(SeriesWorkspace.IsVisible)
{
if(kind=="series")await ShowSeriesChatAsync().ConfigureAwait(true);
}else if(kind=="passage"||kind=="chapter")
{
var book=desk.Book;
var chapter=desk.Session?.Current;
if(book is null||chapter is null)return;
// A chapter scope spans the whole editor text, from 0 to its length. CapturePassage may return
// null, and then nothing is attached.
var scope=kind=="passage"?CapturePassage():new LocalPassageContext(library.Info.Id,book.SeriesId,book.Id,chapter.Id,desk.Session.Title,Editor.Text,0,Editor.Text.Length){WholeChapter=true};
if(scope is not null)await SelectionChat.AttachScopeAsync(library,LocalAgentScope.From(scope),scope,false).ConfigureAwait(true);
}else
{
var book=desk.Book;
// With no book open, the series comes from bookIndex. A book scope still needs a book.
var series=book?.SeriesId??bookIndex.SeriesId;
if(series is null||(kind=="book"&&book is null))return;
await SelectionChat.AttachScopeAsync(library,new(library.Info.Id,series.Value,kind,kind=="book"?book?.Id:null),null,false).ConfigureAwait(true);
}
}
async Task<bool> OpenBookAreaAsync(string area)
{
if(desk.Busy||desk.Library is not {} library)return false;
var book=desk.Book;
// Prefers the current book's series, otherwise the first listed series. The result can be null.
var series=(await library.ListSeriesAsync().ConfigureAwait(true)).FirstOrDefault(candidate=>book?.SeriesId==candidate.Id)??(await library.ListSeriesAsync().ConfigureAwait(true)).FirstOrDefault();
if(area=="write")
{
if(!await CanLeaveBookToolsAsync().ConfigureAwait(true))return false;
ShowDesk();FocusManuscript();return true;
}
if(area is "characters" or "lore" or "timeline")
{await OpenContinuityAsync(series?.Id,area).ConfigureAwait(true);return area=="timeline"?reportWindow?.IsVisible==true:bookIndex.IsEffectivelyVisible;}
if(area=="proposals"&&series is {} proposalSeries)
{
await proposalQueue.OpenAsync(library,proposalSeries.Id).ConfigureAwait(true);await ShowProposalReviewAsync(proposalQueue).ConfigureAwait(true);return true;
}
if(area=="search"&&series is {} searchSeries)
{
await OpenContinuitySearchAsync(searchSeries,book).ConfigureAwait(true);return reportWindow?.IsVisible==true;
}
if(area=="review"&&book is not null)
{
await OpenBookReviewAsync(book).ConfigureAwait(true);return reportIdentity?.Kind=="review";
}
if(area=="pulse"&&book is not null)
{
await OpenPulseAsync(book,true).ConfigureAwait(true);return reportIdentity?.Kind=="pulse";
}
// Unknown areas, or requests missing their series or book, fall back to the book menu and report
// success.
ShowBookMenu();return true;
}
}
