/*
 * Builds parts of the continuity screen in code: label helpers, an expander that lazily lists a
 * timeline run's analysed passages, a jump to a proposal's source quotation, and the handlers
 * wired from the markup. Most navigation handlers first await CanLeaveAsync and stop when it
 * returns false. Edit actions run through GuardAsync. The shared changing flag marks selection
 * changes made by the code itself, so the selection handlers skip reloading for them.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;
namespace Belretor.Desktop.Views;

public partial class ContinuityView : UserControl
{
    /// <summary>
    /// Builds a wrapping text block; heading only changes the weight to semi-bold.
    /// </summary>
    private static TextBlock Label(string text,bool heading=false)=>new(){Text=text,TextWrapping=TextWrapping.Wrap,FontWeight=heading?FontWeight.SemiBold:FontWeight.Normal};
    /// <summary>
    /// Maps stored truth codes to fixed English labels; any other value, including a different
    /// casing, becomes "Unknown knowledge".
    /// </summary>
    private static string TruthLabel(string truth)=>truth switch{
        "world"=>"World truth",
        "belief"=>"Character belief",
        "inference"=>"Inference",
        "reveal"=>"Reveal",
        _=>"Unknown knowledge"
    };
    /// <summary>
    /// Any state not listed, such as "pending", is shown as unconfirmed evidence.
    /// </summary>
    private static string StateLabel(string state)=>state switch{
        "confirmed"=>"Author confirmed",
        "rejected"=>"Author rejected",
        "corrected"=>"Author corrected",
        _=>"Unconfirmed evidence"
    };
    /// <summary>
    /// The passage list is fetched and built only on the first expansion, not when the expander is
    /// created.
    /// </summary>
    private Expander TimelineSourceHistory(LocalTimelineRun run)
    {
        var disclosure=LiveTranslation.Header(new Expander{Header=L10n.T("Analysed passages"),HorizontalContentAlignment=HorizontalAlignment.Stretch},()=>L10n.T("Analysed passages"));
        // Captures the continuity field now, so later expansions use this value even if the field
        // changes.
        var owner=continuity;
        disclosure.Expanding+=async(_,_)=>{
            // A non-null Content makes later expansions reuse the built list; a null owner leaves
            // the expander empty on every expansion.
            if(disclosure.Content is not null||owner is null)return;
            var history=await owner.ListContinuitySourceChunksAsync(run.SeriesId,run.Id,CancellationToken.None);
            var list=new StackPanel{Spacing=8};
            var rows=new StackPanel{Spacing=8};
            // Clears and rebuilds from the current history, so a refresh replaces rows instead of
            // appending. A book missing from books gives a null title, which concatenates as empty
            // text.
            void RenderRows(){
                rows.Children.Clear();
                foreach(var source in history)rows.Children.Add(new Border{Classes={"advisory"},Child=new TextBlock{Text=Source(source.BookId)+" · "+source.ChapterTitle,TextWrapping=TextWrapping.Wrap}});
            }
            RenderRows();
            list.Children.Add(rows);
            var refresh=new Button{Content=L10n.T("Load latest passages"),MinWidth=44,MinHeight=44,Padding=new Thickness(12,9),VerticalAlignment=VerticalAlignment.Center};
            AutomationProperties.SetName(refresh,L10n.T("Load latest passages"));
            async Task Refresh(){
                refresh.IsEnabled=false;
                try{
                    var latest=await owner.ListContinuitySourceChunksAsync(run.SeriesId,run.Id,CancellationToken.None);
                    // Compares counts only: 12 passages before and 15 after gives 3; only exactly
                    // zero shows the up-to-date status.
                    var added=latest.Count-history.Count;
                    history=latest;
                    RenderRows();
                    if(added==0){
                        // The Contains check keeps a single copy of the status class.
                        if(!refresh.Classes.Contains("toolbar-status-complete"))refresh.Classes.Add("toolbar-status-complete");
                        AutomationProperties.SetName(refresh,L10n.T("You already have the latest timeline passages."));
                        // The status stays for 1.6 seconds, and the button stays disabled until
                        // the finally block runs after this delay.
                        await Task.Delay(1600);
                        refresh.Classes.Remove("toolbar-status-complete");
                        AutomationProperties.SetName(refresh,L10n.T("Load latest passages"));
                    }
                }finally{refresh.IsEnabled=true;}
            }
            refresh.Click+=async(_,_)=>await GuardAsync(Refresh);
            // The count text is set from the first load and is not rewritten by Refresh.
            var bar=new DockPanel();DockPanel.SetDock(refresh,Dock.Right);bar.Children.Add(refresh);bar.Children.Add(new TextBlock{Text=L10n.T("Analysed passages:")+" "+history.Count,TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center});
            // Inserting at index 0 places the toolbar above the rows.
            list.Children.Insert(0,bar);
            disclosure.Content=list;
        };
        return disclosure;
    }

    /// <summary>
    /// Needs library, a book id, a chapter id and permission to leave the current view before doing
    /// anything.
    /// </summary>
    private async Task OpenTimelineProposalSourceAsync(LocalContinuityProposal proposal)
    {
        var owner=library;
        if(owner is null||proposal.BookId is not {} bookId||proposal.ChapterId is not {} chapterId||!await CanLeaveAsync())return;
        // Reads the chapter only if it is still listed in its book; otherwise chapter stays null.
        var chapter=(await owner.ListChaptersAsync(bookId,CancellationToken.None)).Any(candidate=>candidate.Id==chapterId)?await owner.ReadChapterAsync(chapterId,CancellationToken.None):null;
        // A different content hash means the chapter text no longer matches what the proposal
        // quoted; an empty quote cannot be located.
        if(chapter is null||chapter.ContentHash!=proposal.SourceHash||proposal.Quote.Length==0){
            LiveTranslation.SetText(Status,()=>L10n.T("This source changed or was removed. The original quotation is retained."));return;
        }
        // A stored offset wins; otherwise the first ordinal match of the quote is used, and -1
        // means not found.
        var offset=proposal.SourceOffset??chapter.BodyMarkdown.IndexOf(proposal.Quote,StringComparison.Ordinal);
        // Guid.Empty stands in when there is no chunk id; a false result from the opener shows the
        // same message.
        if(offset<0||OpenKnowledgeSource is null||!await OpenKnowledgeSource(bookId,new(proposal.SourceChunkId??Guid.Empty,chapterId,proposal.SourceHash,offset,proposal.Quote))){
            LiveTranslation.SetText(Status,()=>L10n.T("This source changed or was removed. The original quotation is retained."));
        }
    }

    private async void Home(object? _,RoutedEventArgs __){if(await CanLeaveAsync())BookshelfRequested?.Invoke();}
    private async void Writing(object? _,RoutedEventArgs __){if(await CanLeaveAsync())WritingRequested?.Invoke();}
    private async void Characters(object? _,RoutedEventArgs __)=>await ChangeAreaAsync("characters");
    private async void Lore(object? _,RoutedEventArgs __)=>await ChangeAreaAsync("lore");
    private async void TimelineArea(object? _,RoutedEventArgs __)=>await ChangeAreaAsync("timeline");
    private void SearchChanged(object? _,TextChangedEventArgs __)=>Filter();
    /// <summary>
    /// If leaving is refused, restores the earlier reference or event with changing set, so the
    /// reselection does not re-enter this path.
    /// </summary>
    private async void PickRow(object? _,SelectionChangedEventArgs __){if(changing||busy)return;var value=Entries.SelectedItem;if(!await CanLeaveAsync()){changing=true;Entries.SelectedItem=reference??(object?)timelineEvent;changing=false;return;}await LoadSelectionAsync(value);}
    private async void Approve(object? _,RoutedEventArgs __)=>await GuardAsync(()=>ReconcileSavedContextAsync(true));
    private async void Revoke(object? _,RoutedEventArgs __)=>await GuardAsync(()=>ReconcileSavedContextAsync(false));
    private async void Save(object? _,RoutedEventArgs __)=>await GuardAsync(SaveAsync);
    private async void Delete(object? _,RoutedEventArgs __)=>await GuardAsync(DeleteEventAsync);
    private async void Earlier(object? _,RoutedEventArgs __)=>await GuardAsync(()=>MoveEventAsync(-1));
    private async void Later(object? _,RoutedEventArgs __)=>await GuardAsync(()=>MoveEventAsync(1));
    private async void Open(object? _,RoutedEventArgs __){if(timelineEvent?.BookId is not {} id||!await CanLeaveAsync())return;SourceRequested?.Invoke(id,timelineEvent.ChapterId);}
    /// <summary>
    /// Skipped while changing is set, so filling the lists from code does not reload chapters.
    /// </summary>
    private async void NewFormBook(object? _,SelectionChangedEventArgs __){if(!changing)await LoadChaptersAsync(SourceBook,SourceChapter);}
    private async void NewFormBookChanged(object? _,SelectionChangedEventArgs __){if(!changing)await LoadChaptersAsync(EventBook,EventChapter);}
    private async void ConfirmSource(object? _,RoutedEventArgs __)=>await GuardAsync(ConfirmSourceAsync);
    private async void Books(object? _,RoutedEventArgs __)=>await ChooseTimelineBooksAsync();
    private void OpenAgentSetup(object? _,RoutedEventArgs __)=>AgentSetupRequested?.Invoke();
    private void Stop(object? _,RoutedEventArgs __)=>StopRequested?.Invoke();
    private void ComposerChanged(object? _,TextChangedEventArgs __)=>UpdateSend();
    /// <summary>
    /// Sends only when an agent is available, no analysis is running and the question is not blank;
    /// the text is trimmed.
    /// </summary>
    private void SendQuestion(object? _,RoutedEventArgs __){if(agentAvailable&&!analysisRunning&&!string.IsNullOrWhiteSpace(ContinuityQuestion.Text))AgentRequestRequested?.Invoke(seriesId,area,ContinuityQuestion.Text.Trim());}
    private void OpenAgentSetupFromComposer(object? _,RoutedEventArgs __)=>AgentSetupRequested?.Invoke();
    /// <summary>
    /// Matches when both ids are null or both are set and equal; a choice with null Id matches only
    /// an event without a book.
    /// </summary>
    private bool ForEventBook(SourceChoice b)=>(b.Id==null)==(timelineEvent?.BookId==null)&&(b.Id==null||b.Id.Value==timelineEvent!.BookId!.Value);
    private bool ForEventChapter(SourceChoice c)=>(c.Id==null)==(timelineEvent?.ChapterId==null)&&(c.Id==null||c.Id.Value==timelineEvent!.ChapterId!.Value);
    /// <summary>
    /// Returns null when the id is not among the loaded books.
    /// </summary>
    private string? Source(Guid id)=>books.FirstOrDefault(b=>b.Id==id)?.Title;
    /// <summary>
    /// Needs the exact state string "pending" and a proposal in the current area.
    /// </summary>
    private bool IsPending(LocalContinuityProposal p)=>p.State=="pending"&&ProposalInArea(p);
}
