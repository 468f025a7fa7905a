/*
 * Builds the review list of pending continuity proposals for the current series. Agent reference
 * proposals and non-timeline proposals go through AddSharedProposal. Timeline-event proposals get
 * an editable card with title, description, time, timeline position and a live list of possible
 * duplicates. Each such card is kept in proposalDrafts by proposal id, so a later re-render puts
 * the same card back with the author's unsaved edits. After every await the render checks the
 * function from CaptureViewOwner and stops when that check fails.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Belretor.Core.Library;
using Belretor.Desktop.Localization;
using System.Text.Json;

namespace Belretor.Desktop.Views;
public partial class ContinuityView {
  /// <summary>
  /// Rebuilds ProposalCards from scratch on each call. Approve, Deny, Discard and Load more all
  /// call it again to refresh the list.
  /// </summary>
  async Task RenderProposalsAsync(){
    ProposalCards.Children.Clear();
    if(continuity==null){ProposalsPanel.IsVisible=false;return;}
    // The library is captured before any await, so the chapter lookup further down uses the
    // library that was current when this render began.
    var captureOwner=CaptureViewOwner();
    var sourceLibrary=library;
    var proposals=await continuity.ListContinuityProposalsAsync(seriesId);
    if(!captureOwner())return;
    var visibleProposals=proposals.Where(IsPending).ToArray();
    // This is set early and recomputed once agent review cards may have been added.
    ProposalsPanel.IsVisible=visibleProposals.Length>0;
    if(library is ILocalAgentProposalLibrary agentReviewLibrary && area!="timeline"){
      var reviewLibrary=library;
      var sourceSeries=seriesId;
      var sourceArea=area;
      // A null offset means the last page fetched reported no further items, which ends paging.
      // Each pass asks for up to 20 items, for at most legacyProposalPages pages.
      int?legacyOffset=0;
      for(var page=0;page<legacyProposalPages && legacyOffset.HasValue;page++){
        var offset=legacyOffset.Value;
        // The "characters" area asks for "character" proposals, and every other non-timeline area
        // asks for "lore-area".
        var reviewPage=await agentReviewLibrary.ListAgentReferenceProposalsPageAsync(sourceSeries,offset,20,"pending",kind:sourceArea=="characters"?"character":"lore-area");
        // If the view or its library, series or area changed during the await, this stale page is
        // dropped instead of being added.
        if(!captureOwner()||reviewLibrary!=library||sourceSeries!=seriesId||sourceArea!=area)return;
        foreach(var item in reviewPage.Items)AddSharedProposal(new ProposalReviewCard(reviewLibrary,item));
        legacyOffset=reviewPage.NextOffset;
      }
      // The button only appears when the last page had a NextOffset. A click raises the page count
      // and re-renders, which fetches again from offset 0. A click is ignored once the library,
      // series or area has changed.
      if(legacyOffset.HasValue)
        ProposalCards.Children.Add(ActionButton("Load more proposals",
          async()=>{if(reviewLibrary==library&&sourceSeries==seriesId&&sourceArea==area){legacyProposalPages++;await RenderProposalsAsync();}}));
    }
    ProposalsPanel.IsVisible=visibleProposals.Length>0||ProposalCards.Children.Count>0;
    foreach(var proposal in visibleProposals){
      if(proposal.Kind!="timeline-event"){AddSharedProposal(new(library,proposal));continue;}
      // A cached draft keeps its edits. RefreshContext is called before its card is re-attached.
      if(proposalDrafts.TryGetValue(proposal.Id,out var draft)){
        draft.RefreshContext();
        ProposalCards.Children.Add(draft.Card);
        continue;
      }
      var box=new StackPanel{Spacing=10};box.Children.Add(LiveTranslation.Text(new TextBlock{Text=L10n.T("Pending author approval"),Classes={"label"}},()=>L10n.T("Pending author approval")));
      var title=new TextBox{Text=proposal.Title,MaxLength=240};LiveTranslation.Name(title,()=>L10n.T("Title"));box.Children.Add(title);
      LocalTimelineEvent? proposedEvent=null;LocalReferenceSource? proposedSource=null;
      if(proposal.Kind=="timeline-event")proposedEvent=JsonSerializer.Deserialize<LocalTimelineEvent>(proposal.Body);
      if(proposal.Kind=="reference-source")proposedSource=JsonSerializer.Deserialize<LocalReferenceSource>(proposal.Body);
      // The description shows the event notes when the body parsed as an event, and otherwise the
      // raw proposal body.
      var body=new TextBox{Text=proposedEvent?.Notes??proposedSource?.Note??proposal.Body,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=90,MaxHeight=220
      };LiveTranslation.Name(body,()=>L10n.T("Description"));
      var when=LiveTranslation.Placeholder(new TextBox{Text=proposedEvent?.When??"",PlaceholderText=L10n.T("When (optional)"),IsVisible=proposedEvent!=null},()=>L10n.T("When (optional)"));box.Children.Add(when);
      var duplicates=new StackPanel{Name="PossibleDuplicateEvents",Spacing=8,IsVisible=false};box.Children.Add(duplicates);
      // positionChosen records that the author picked a position by hand. updatingPosition marks
      // changes that update itself makes to the control.
      NumericUpDown?position=null;Button?earlier=null,later=null;var positionChosen=false;var updatingPosition=false;
      if(proposedEvent!=null){
        position=new NumericUpDown{Name="ProposalPosition",Minimum=1,Maximum=MaximumPosition(),Value=SuggestedPosition(),Increment=1,FormatString="0",Width=100
        };LiveTranslation.Name(position,()=>L10n.T("Position"));
        var positionActions=new WrapPanel{Classes={"actions"}};
        positionActions.Children.Add(LiveTranslation.Text(new TextBlock{
          Text=L10n.T("Position"),VerticalAlignment=VerticalAlignment.Center
        },()=>L10n.T("Position")));
        positionActions.Children.Add(position);
        // A null value counts as 1, so Earlier never goes below position 1.
        earlier=ActionButton("Earlier",()=>
          {position.Value=Math.Max(1,(position.Value??1)-1);return Task.CompletedTask;});
        earlier.Name="ProposalEarlierButton";
        later=ActionButton("Later",()=>
          {position.Value=Math.Min(position.Maximum,(position.Value??1)+1);return Task.CompletedTask;});
        later.Name="ProposalLaterButton";
        positionActions.Children.Add(earlier);
        positionActions.Children.Add(later);
        box.Children.Add(positionActions);
        // A manual change marks the position as chosen and truncates fractions, so 3.7 becomes 3.
        // Changes made while update is running are ignored.
        position.ValueChanged+=(_,_)=>
        {if(updatingPosition)return;positionChosen=true;var value=decimal.Truncate(position.Value??1);if(position.Value!=value)position.Value=value;update();};
      }
      // Lists likely duplicates and keeps the position within the timeline (ProposalScope/ys in ContinuityView.4.cs).
      decimal MaximumPosition()=>proposal.TargetId==null?events.Count+1:Math.Max(1,events.Count);
      decimal SuggestedPosition(){
        var at=events.ToList().FindIndex(e=>e.Id==proposal.TargetId);
        // For a new event the suggestion is the end. For an edit it is the target's index plus 1,
        // so index 2 gives 3. If the target is not among the events, the suggestion is SortOrder+1
        // clamped into range.
        return proposal.TargetId==null?MaximumPosition():at<0?Math.Clamp((proposedEvent?.SortOrder??0)+1,1,MaximumPosition()):at+1;
      }
      // Runs whenever title or time text changes, as well as after a manual position change,
      // because the duplicate search uses both texts.
      void update(){
        duplicates.Children.Clear();
        if(proposedEvent!=null)
          foreach(var existing in LikelyDuplicateEvents(proposal,title.Text??"",when.Text??"")){
            var panel=new StackPanel{Spacing=6};
            panel.Children.Add(LiveTranslation.Text(new TextBlock{Text=L10n.T("Possible duplicate event"),Classes={"label"},TextWrapping=TextWrapping.Wrap},()=>L10n.T("Possible duplicate event")));
            panel.Children.Add(LiveTranslation.Text(new TextBlock{Text=TimelineEventLabel(existing),FontWeight=FontWeight.SemiBold,TextWrapping=TextWrapping.Wrap},()=>TimelineEventLabel(existing)));
            panel.Children.Add(new ScrollViewer{MaxHeight=180,Content=new TextBlock{Text=existing.Notes,TextWrapping=TextWrapping.Wrap}});
            duplicates.Children.Add(Card(panel));
          }
        duplicates.IsVisible=duplicates.Children.Count>0;
        if(position==null)return;
        // The flag keeps the writes below from marking the position as chosen by the author.
        updatingPosition=true;
        position.Maximum=MaximumPosition();
        // A chosen position is kept but clamped to the new maximum. Otherwise the suggestion is
        // recomputed.
        position.Value=positionChosen?Math.Clamp(position.Value??1,1,position.Maximum):SuggestedPosition();
        updatingPosition=false;
        // Both buttons exist whenever position is non-null, since all three are created together.
        earlier!.IsEnabled=position.Value>1;
        later!.IsEnabled=position.Value<position.Maximum;
      }
      title.TextChanged+=(_,_)=>update();
      when.TextChanged+=(_,_)=>update();
      // The first call fills the duplicate list and sets the button states before the card is
      // shown.
      update();
      box.Children.Add(body);
      var aliases=LiveTranslation.Placeholder(new TextBox{
        Text=proposal.Aliases,
        PlaceholderText=L10n.T("Other names, separate with commas"),
        IsVisible=proposal.Kind is "character" or "place" or "lore",
        MaxLength=4000
      },()=>L10n.T("Other names, separate with commas"));
      box.Children.Add(aliases);
      Guid? target=proposal.TargetId;LocalBibleEntry?before=null;LocalTimelineEvent? beforeEvent=null;
      if(target!=null){
        before=references.FirstOrDefault(r=>r.Id==target);
        beforeEvent=events.FirstOrDefault(e=>e.Id==target);
        // A stored snapshot replaces the live entry, so the card shows the target as it was when
        // the proposal was made. Invalid JSON leaves the live values in place.
        if(!string.IsNullOrWhiteSpace(proposal.TargetSnapshot)){
          try{
            if(proposal.Kind=="timeline-event")
              beforeEvent=JsonSerializer.Deserialize<LocalTimelineEvent>(proposal.TargetSnapshot);
            else
              before=JsonSerializer.Deserialize<LocalBibleEntry>(proposal.TargetSnapshot);
          }catch(JsonException){}
        }
        // An entry shows its title and markdown body, and an event shows "when · title" plus its
        // notes. With neither found, nothing is shown.
        var beforeText=before==null?beforeEvent==null?"":
          $"{beforeEvent.When} · {beforeEvent.Title}\n{beforeEvent.Notes}":
          $"{before.Title}\n{before.BodyMarkdown}";
        if(beforeText.Length>0)box.Children.Add(LiveTranslation.Text(new TextBlock{
          Text=ReferenceContextText(beforeText),
          TextWrapping=TextWrapping.Wrap,MaxHeight=220
        },()=>ReferenceContextText(beforeText)));
      }
      Guid?sourceBook=proposal.BookId;
      if(sourceBook!=null&&library!=null){
        var bookTitle=books.FirstOrDefault(b=>b.Id==sourceBook)?.Title??"";
        Guid?sourceChapter=proposal.ChapterId;
        // Chapter titles are only loaded when the proposal names a chapter. That needs an await,
        // so the owner is checked again afterwards.
        string?chapterTitle=sourceChapter is null
          ?null:(await sourceLibrary!.ListChaptersAsync(sourceBook.Value))
            .FirstOrDefault(c=>c.Id==sourceChapter)?.Title;
        if(!captureOwner())return;
        box.Children.Add(new TextBlock{
          Text=bookTitle+(chapterTitle is null?"":" · "+chapterTitle),
          TextWrapping=TextWrapping.Wrap,FontWeight=FontWeight.SemiBold
        });
        box.Children.Add(ActionButton("Open exact source",
          ()=>OpenTimelineProposalSourceAsync(proposal)));
      }
      box.Children.Add(LiveTranslation.Text(new TextBlock{
        Text=proposal.Quote.Length==0
          ?L10n.T("Author-requested planning")
          :$"“{proposal.Quote}”",
        TextWrapping=TextWrapping.Wrap,Classes={"muted"}
      },()=>proposal.Quote.Length==0?L10n.T("Author-requested planning"):$"“{proposal.Quote}”"));
      if(!string.IsNullOrWhiteSpace(proposal.RequestText))
        box.Children.Add(new TextBlock{
          Text=proposal.RequestText,TextWrapping=TextWrapping.Wrap,Classes={"muted"}
        });
      var actions=new WrapPanel {Classes={"actions"}};
      // Library, store, series and area are captured now, so Approve and Deny act on the context
      // this card was built for even if the view switches later.
      var proposalLibrary=library;
      var proposalStore=continuity;
      var proposalSeries=seriesId;
      var proposalArea=area;
      // The card is created only after the actions are in the box. The Approve lambda reads it at
      // click time, once it has been assigned.
      Border? card=null;
      actions.Children.Add(ActionButton("Approve",()=>GuardAsync(()=>
        ApproveEditedProposalAsync(proposal,proposalLibrary,proposalSeries,proposalArea,proposalStore,card!,title,aliases,body,when,position,proposedEvent,proposedSource))));
      // Denying records the decision, drops the draft so it is not reused, re-renders and raises
      // Saved.
      actions.Children.Add(ActionButton("Deny",()=>GuardAsync(async()=>{
        await proposalStore.DecideContinuityProposalAsync(proposal.Id,false);
        proposalDrafts.Remove(proposal.Id);await RenderProposalsAsync();Saved?.Invoke();})));
      // Dropping the draft makes the re-render build a fresh card from the stored proposal, which
      // loses the unsaved edits.
      actions.Children.Add(ActionButton("Discard changes",
        ()=>GuardAsync(async()=>{proposalDrafts.Remove(proposal.Id);await RenderProposalsAsync();})));
      box.Children.Add(actions);
      card=Card(box);
      // The draft stores the proposal revision, the card, the manual-position flag and update, so
      // a later render can reuse and refresh this card.
      proposalDrafts[proposal.Id]=new ProposalCardDraft(
        proposal.Revision,
        card,
        ()=>positionChosen,
        update);
      ProposalCards.Children.Add(card);
    }
  }
}
