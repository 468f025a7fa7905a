/*
 * Holds per-item state for the continuity view. Small scope classes each capture one chapter,
 * mention, timeline run, legacy-proposal page or continuity proposal together with the owning
 * view. They supply the label builders, click handlers and save, reject and apply actions that the
 * view attaches to its controls. Guarded actions cache their delegate in a nullable Func field on
 * the first call and hand it to GuardAsync. The ys scope keeps a proposal card's position box,
 * duplicate list and edit boxes in step while the user edits.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Belretor.Core.Library;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

public partial class ContinuityView:UserControl
{
  private sealed partial class yg
  {
   /// <summary>
   /// Joins the book title, the chapter title when a chapter is set, and a localized tag with " ·
   /// ", e.g. "Book · Confirmed reference" when there is no chapter.
   /// </summary>
   internal string ReferenceLabel      ()
=> fyq.fyd.book.Title
+(chapter==null?"":" · "+chapter.Title)+" · "+Belretor.Desktop.Localization.L10n.T("Confirmed reference");
  }
  private sealed class ChapterScope
  {
   public Belretor.Core.Library.LocalChapterSummary? summary;
   public ContinuityView.yc bookScope;
   public ChapterScope(){}
   /// <summary>
   /// A source matches when its book is this book and it either has no chapter (book-wide) or names
   /// this chapter; summary is dereferenced only for chapter-specific sources, so it must be set
   /// before those are tested.
   /// </summary>
   internal bool MatchesChapter(Belretor.Core.Library.LocalReferenceSource s)
=>s.BookId==bookScope.book.Id&&
(!s.ChapterId.HasValue||s.ChapterId==summary!.Id);
  }
  private sealed class MentionScope
  {
   public Belretor.Core.Library.LocalChapter chapter;
   public Belretor.Desktop.Editing.ReferenceMention mention;
   public ContinuityView.ChapterScope chapterScope;
   public Func<Task>? saveMention;
   public MentionScope(){}
   internal string MentionLabel      ()
=> Belretor.Desktop.Localization.L10n.T("Mention found")+" · "+chapterScope.bookScope.book.Title+" · "+chapter.Title;
   /// <summary>
   /// saveMention is filled with SaveMentionAsync on the first call and reused afterwards, so
   /// GuardAsync always receives the same delegate.
   /// </summary>
   internal Task SaveMentionGuardedAsync      ()
=> chapterScope.bookScope.fya.fxw.GuardAsync(saveMention??=SaveMentionAsync);
   internal async Task SaveMentionAsync      ()
   {
    // The stored excerpt is cut from the chapter's current body at mention.Start for
    // mention.Length, with the chapter's content hash alongside; Substring throws if that range no
    // longer fits the body.
    await chapterScope.bookScope.fya.fxw.continuity.SaveReferenceSourceAsync(new LocalReferenceSource(Guid.NewGuid(),chapterScope.bookScope.fya.fxw.seriesId,chapterScope.bookScope.fya.captured.Id,chapterScope.bookScope.book.Id,chapter.Id,"",chapter.BodyMarkdown.Substring(mention.Start,mention.Length),chapter.ContentHash,0));
    // Re-renders the source list first, then raises Saved if anyone listens.
    await chapterScope.bookScope.fya.fxw.RenderSourcesAsync();
    chapterScope.bookScope.fya.fxw.Saved?.Invoke();
   }
  }
  private sealed class RunScope
  {
   public Belretor.Core.Library.LocalTimelineRun run;
   public ContinuityView view;
   public RunScope(){}
   internal void OnRetryClick(object? a,Avalonia.Interactivity.RoutedEventArgs b)
   {
// Retry does nothing unless the agent is available and no analysis is running; otherwise it passes
// the run's series, book ids and run id to TimelineRetryRequested.
if(view.agentAvailable&&!view.analysisRunning)view.TimelineRetryRequested?.Invoke(run.SeriesId,run.BookIds,run.Id);
   }
  }
  private sealed class RunLabelScope
  {
   public string scope;
   public ContinuityView.RunScope runScope;
   public RunLabelScope(){}
   /// <summary>
   /// With an empty plan only the completed count is shown; otherwise completed/planned, e.g. 3
   /// done of 8 gives "Passages analysed: 3/8". The run state is localized as a key, and scope
   /// comes last in both forms.
   /// </summary>
   internal string RunSummary()
=>runScope.run.Plan.Count==0
?L10n.F("{0:g} · {1} · passages analysed: {2}",
runScope.run.CreatedAt.LocalDateTime,L10n.T(runScope.run.State),runScope.run.CompletedChunks.Count)+" · "+scope
:L10n.F("{0:g} · {1} · Passages analysed: {2}/{3} · {4}",runScope.run.CreatedAt.LocalDateTime,L10n.T(runScope.run.State),runScope.run.CompletedChunks.Count,runScope.run.Plan.Count,scope);
  }
  private sealed class LegacyPageScope
  {
   public Belretor.Core.Library.ILocalLibrary? sourceLibrary;
   public System.Guid sourceSeries;
   public string sourceArea;
   public ContinuityView view;
   public LegacyPageScope(){}
   internal async Task LoadMoreLegacyProposalsAsync()
   {
    // Advances only if the view still shows the library, series and area captured with this scope,
    // so a click on a stale button after switching does nothing.
    if(sourceLibrary==view.library&&sourceSeries==view.seriesId&&sourceArea==view.area)
    {
     view.legacyProposalPages++;
     await view.RenderProposalsAsync();
    }
   }
  }

  private sealed class ProposalScope
  {
   public Belretor.Core.Library.LocalContinuityProposal proposal;
   public ContinuityView view;
   public Func<Task>? rejectProposal;
   public Func<Task>? discardDraft;
   public ProposalScope(){}
   /// <summary>
   /// Without a target there is one slot past the last event (4 events gives 5); with a target the
   /// limit is the event count, but never below 1 (0 events gives 1).
   /// </summary>
   internal decimal MaximumPosition()
=>proposal.TargetId==null?view.events.Count+1:Math.Max(1,view.events.Count);
   internal Task OpenSourceAsync()
=>view.OpenTimelineProposalSourceAsync(proposal);
   /// <summary>
   /// Wraps a non-empty quote in curly quotes; an empty quote shows a localized placeholder
   /// instead.
   /// </summary>
   internal string QuoteText()
=>proposal.Quote.Length>0?"“"+proposal.Quote+"”":Belretor.Desktop.Localization.L10n.T("Author-requested planning");
   internal Task RejectGuardedAsync()
=>view.GuardAsync(rejectProposal??=RejectAsync);
   internal async Task RejectAsync()
   {
    // The proposal is staged before being decided as rejected, then its local draft is dropped so
    // the re-render shows no stale edits.
    await view.continuity.StageContinuityProposalAsync(proposal);
    await view.continuity.DecideContinuityProposalAsync(proposal.Id,false,null);
    view.proposalDrafts.Remove(proposal.Id);
    await view.RenderProposalsAsync();
    view.Saved?.Invoke();
   }
   internal Task DiscardDraftGuardedAsync()
=>view.GuardAsync(discardDraft??=DiscardDraftAsync);
   internal async Task DiscardDraftAsync()
   {
    // Only drops this proposal's unsaved draft and re-renders; nothing is written to the
    // continuity store.
    view.proposalDrafts.Remove(proposal.Id);
    await view.RenderProposalsAsync();
   }
  }

   private sealed partial class ys
   {
   public Belretor.Core.Library.LocalTimelineEvent? proposedEvent;
   public Avalonia.Controls.NumericUpDown? position;
   /// <summary>
   /// True while RefreshDuplicates writes the position, so OnPositionChanged ignores those writes
   /// and leaves positionChosen alone.
   /// </summary>
   public bool updatingPosition;
   /// <summary>
   /// Set once the user changes the position; refreshes then keep the user's value, clamped,
   /// instead of the suggestion, and HasChanges counts it.
   /// </summary>
   public bool positionChosen;
   public Avalonia.Controls.Button earlier;
   public Avalonia.Controls.Button later;
   public Avalonia.Controls.StackPanel duplicates;
   public Avalonia.Controls.TextBox title;
   public Avalonia.Controls.TextBox when;
   public System.Guid target;
   public System.Guid sourceBook;
   public Belretor.Core.Library.ILocalLibrary proposalLibrary;
   public System.Guid proposalSeries;
   public string proposalArea;
   public Avalonia.Controls.Border card;
   public Avalonia.Controls.TextBox aliases;
   public Avalonia.Controls.TextBox body;
   public Belretor.Core.Library.LocalReferenceSource? proposedSource;
   public Belretor.Core.Library.ILocalContinuityLibrary proposalStore;
   public ContinuityView.ProposalScope proposalScope;
   public Func<Task>? applyProposal;
   public ys(){}
   /// <summary>
   /// The target event's position is its one-based index in view.events (third event gives 3). If
   /// the target is missing, the proposed event's SortOrder + 1 (1 when there is none) is clamped
   /// to 1..MaximumPosition.
   /// </summary>
   internal decimal SuggestedPosition()
   {
    if(proposalScope.proposal.TargetId==null)
     return proposalScope.MaximumPosition();
    int at=proposalScope.view.events.ToList()
     .FindIndex(e=>e.Id==proposalScope.proposal.TargetId);
    if(at<0)
     return Math.Clamp((proposedEvent?.SortOrder??0)+1,1,proposalScope.MaximumPosition());
    return (decimal)(at+1);
   }
   internal Task MoveEarlier()
   {
    // Steps down by one, not below 1; an empty value counts as 1.
    position!.Value=Math.Max(1,(position.Value??1)-1);
    return Task.CompletedTask;
   }
   internal Task MoveLater()
   {
    // Steps up by one, capped at the box's Maximum.
    position!.Value=Math.Min(position.Maximum,(position.Value??1)+1);
    return Task.CompletedTask;
   }
   internal void OnPositionChanged(object? a,Avalonia.Controls.NumericUpDownValueChangedEventArgs b)
   {
    int h=1;
    if(updatingPosition)
     return;
    positionChosen=true;
    // Fractions are truncated, e.g. 2.7 becomes 2; writing the whole value raises this handler
    // again, which then finds nothing to change.
    decimal value=decimal.Truncate(position!.Value??1);
    if(position.Value!=value)
     position.Value=value;
    // Earlier is enabled only above 1, later only below the maximum.
    earlier.IsEnabled=position.Value>h&&position.Value!=null;
    later.IsEnabled=position.Value<position.Maximum&&position.Value!=null;
   }
   /// <summary>
   /// Rebuilds the duplicate cards from the current title and when text, only when a proposed event
   /// exists, hides the panel when empty, then resets the position range.
   /// </summary>
   internal void RefreshDuplicates()
   {
    int @do=1;

    duplicates.Children.Clear();
    if(proposedEvent!=null)
     foreach(var existing in proposalScope.view.LikelyDuplicateEvents(proposalScope.proposal,title.Text??"",when.Text??""))
     {
      var panel=new StackPanel{Spacing=6};
      panel.Children.Add(LiveTranslation.Text(new TextBlock
      {
       Text=L10n.T("Possible duplicate event"),
       Classes={"label"},
       TextWrapping=TextWrapping.Wrap
      },()=>L10n.T("Possible duplicate event")));
      // The LiveTranslation callback rebuilds the same text, so "When unspecified" follows a
      // language change.
      panel.Children.Add(LiveTranslation.Text(new TextBlock
      {
       Text=existing.Title+" · "+
        (existing.When.Length==0?L10n.T("When unspecified"):existing.When),
       FontWeight=FontWeight.SemiBold,
       TextWrapping=TextWrapping.Wrap
      },()=>existing.Title+" · "+
        (existing.When.Length==0?L10n.T("When unspecified"):existing.When)));
      // Long notes scroll inside a 180-pixel box.
      panel.Children.Add(new ScrollViewer
      {
       MaxHeight=180,
       Content=new TextBlock{Text=existing.Notes,TextWrapping=TextWrapping.Wrap}
      });
      duplicates.Children.Add(ContinuityView.Card(panel));
     }
    duplicates.IsVisible=duplicates.Children.Count>0;
    if(position!=null)
    {
     // Maximum is set before Value so the clamp uses the new limit; the flag keeps
     // OnPositionChanged from treating these writes as a user choice.
     updatingPosition=true;
     position.Maximum=proposalScope.MaximumPosition();
     position.Value=positionChosen
      ?Math.Clamp(position.Value??1,1,position.Maximum)
      :SuggestedPosition();
     updatingPosition=false;
     earlier.IsEnabled=position.Value>@do&&position.Value!=null;
     later.IsEnabled=position.Value<position.Maximum&&position.Value!=null;
    }
   }
   internal void OnTitleChanged(object? a,Avalonia.Controls.TextChangedEventArgs b)
=>RefreshDuplicates();
   internal void OnWhenChanged(object? a,Avalonia.Controls.TextChangedEventArgs b)
=>RefreshDuplicates();
   internal bool IsTargetEntry(Belretor.Core.Library.LocalBibleEntry e)
=>e.Id==target;
   internal bool IsTargetEvent(Belretor.Core.Library.LocalTimelineEvent e)
=>e.Id==target;
   internal bool IsSourceBook(Belretor.Core.Library.LocalBook b)
=>b.Id==sourceBook;
   internal Task ApplyGuardedAsync()
=>proposalScope.view.GuardAsync(applyProposal??=ApplyAsync);
   internal Task ApplyAsync()
   {
    // Starts the yt state machine with state -1 and this scope as owner, and returns the builder's
    // Task.
    var h108=new yt {gba = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create(),gbb = this,gaz = -1};h108.gba.Start(ref h108);return h108.gba.Task;
   }
   /// <summary>
   /// Body is compared with the proposed event's notes, else the proposed source's note, else the
   /// proposal body; when is compared with the proposed event's When or "".
   /// </summary>
   internal bool HasChanges()
=> ((title.Text??"")!=proposalScope.proposal.Title||(aliases.Text??"")!=proposalScope.proposal.Aliases||
    (body.Text??"")!=(proposedEvent?.Notes??proposedSource?.Note??proposalScope.proposal.Body)||
(when.Text??"")!=(proposedEvent?.When??""))|positionChosen;
   
   [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] internal partial struct yt:System.Runtime.CompilerServices.IAsyncStateMachine{public int gaz;public System.Runtime.CompilerServices.AsyncTaskMethodBuilder gba;public ContinuityView.ys gbb;
/// <summary>
/// Values and pending awaiters that ApplyAsync keeps across its awaits.
/// </summary>
Guid gbc;
LocalContinuityProposal gbd;
System.Runtime.CompilerServices.TaskAwaiter<bool> gbe;
System.Runtime.CompilerServices.TaskAwaiter<LocalChapter> gbf;
System.Runtime.CompilerServices.TaskAwaiter<LocalContinuityProposal> gbg;
System.Runtime.CompilerServices.TaskAwaiter gbh;}
  }

}
