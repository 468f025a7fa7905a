/*
 * Builds the requests sent to the writing agent and parses its reference proposals. BuildScope
 * serves whole-book or whole-series questions with no passage, while Build serves a selected
 * passage and adds a response schema for extraction and update actions. Parse turns the returned
 * JSON array into pending proposals. It runs the same ValidateTarget check as Build, so a request
 * and its reply are judged against one action and target. Both builders keep context to the
 * declared series or book and to the last six completed turns, clipped by Clip.
 */
using System.Text.Json;
using Belretor.Core.Library;
namespace Belretor.Desktop.Agents;
public static class SelectionRequests
{
 public static AgentWritingRequest BuildScope(LocalAgentScope scope,string question,
  IReadOnlyList<LocalBook> books,IReadOnlyList<LocalChapterSummary> chapters,IReadOnlyList<LocalAgentTurn> history)
 {
  scope.Validate(null);if(scope.Kind is not("book" or "series"))throw new InvalidDataException("Choose a book or series scope.");
  // A book scope must be backed by exactly one book, and that book must carry the scope's BookId.
  if(scope.Kind=="book"&&(books.Count!=1||books[0].Id!=scope.BookId))throw new InvalidDataException("Choose the declared book.");
  // Every book must be in the scope's series, and in its book when one is set, and every chapter
  // must point to a supplied book, so the allow-lists built below cannot widen the scope. The
  // request that follows has no chapter, title, body or range, so the model sees only this
  // inventory and the matching completed history.
  if(books.Any(b=>b.SeriesId!=scope.SeriesId||(scope.BookId is {} id&&b.Id!=id))
   ||chapters.Any(c=>books.All(b=>b.Id!=c.BookId)))throw new InvalidDataException("Request sources must belong to the declared scope.");
  // ContextJson may contain only the selected series' source inventory; it must never expose another series.
  Guid?Pin=null;var request=new AgentWritingRequest(Pin,"","",0,0,question){Scope=scope,
   AllowedBookIds=books.Select(b=>b.Id).ToArray(),AllowedChapterIds=chapters.Select(c=>c.Id).ToArray(),
   ContextJson=JsonSerializer.Serialize(new{books=books.Select(b=>new{b.Id,b.Title}),
    chapters=chapters.Select(c=>new{c.Id,c.BookId,c.Title}),queuedRequests=history.Where(t=>t.State=="complete"&&t.EffectiveScope.SeriesId==scope.SeriesId
     &&(scope.BookId is not {} b||(t.EffectiveScope.BookId==b)))
     .TakeLast(6).Select(t=>new{request=Clip(t.Question,1000),reply=Clip(t.Reply,2000)})})};
  return request;
 }
 public static AgentWritingRequest Build(LocalPassageContext context,string action,string question,
  IReadOnlyList<LocalBibleEntry> references,IReadOnlyList<LocalAgentTurn> history,LocalBibleEntry?target=null)
 {
  context.Validate();ValidateTarget(context,action,target);
  // An update needs a target from this series whose type fits: update-character needs a character
  // entry, and any other update needs a non-character entry.
  if(action.StartsWith("update-",StringComparison.Ordinal)
   &&(target is null||target.SeriesId!=context.SeriesId
    ||(action=="update-character"?target.EntryType!="character":target.EntryType=="character")))
   throw new InvalidDataException("Choose an existing reference in this series before requesting an update.");
  // The target body is sent clipped at the same 24,000 characters below, so longer notes are
  // refused here rather than silently cut.
  if(target?.BodyMarkdown.Length>24_000)throw new InvalidDataException(
   "This reference is too long for a safe update. Shorten its notes or edit it manually.");
  // When there is no target, this type goes into the instructions. For example, extract-place
  // gives place, and extract-event falls through to lore.
  var type=action switch{"extract-character"or"update-character"=>"character","extract-place"=>"place",_=>"lore"};
  var schema=action=="ask"?null:
   "Return a JSON object with reply (a brief explanation), replacement: null, and references: an array of up to 12 objects, each with exactly title, body, aliases (comma-separated string), and quote (an exact non-empty quote from the selected passage). The references are proposals of type "+(target?.EntryType??type)+
   ". Include only details supported by the passage or existing notes. Unknown details stay unknown. A zero-length array is valid. Never supply IDs, write files or edit the manuscript. "
   +(action=="extract-event"?"These are event notes: begin each body with '# Event' and a blank line; do not invent dates or timeline nodes. ":"")
   +(target is not null?"Return at most one update to the explicitly selected target, preserving its other author-written details. ":
    "If several people or references are present, separate them; do not invent duplicates for aliases. ");
  // Ordering by a bool puts references whose title occurs in the passage first, and Take then
  // keeps at most 12. The target is left out because it is sent on its own under target.
  var refs=references.Where(r=>r.SeriesId==context.SeriesId&&r.Id!=target?.Id)
   .OrderByDescending(r=>context.Passage.Contains(r.Title,StringComparison.OrdinalIgnoreCase)).Take(12)
   .Select(r=>new{r.Id,r.EntryType,r.Title,r.Aliases,body=Clip(r.BodyMarkdown,1_200)});
  var scope=LocalAgentScope.From(context);
  // A whole-chapter request is sent with length 0 instead of the context length.
  var request=new AgentWritingRequest(context.ChapterId,context.ChapterTitle,context.Body,
   context.Start,context.WholeChapter?0:context.Length,question){Scope=scope,
   AllowedBookIds=[context.BookId],AllowedChapterIds=[context.ChapterId],ResponseInstructions=schema,
   ContextJson=JsonSerializer.Serialize(new{action,target=target is null?null:new
    {target.Id,target.EntryType,target.Title,target.Aliases,target.Revision,body=Clip(target.BodyMarkdown,24_000)},references=refs,
    queuedRequests=history.Where(t=>t.EffectiveScope.BookId==context.BookId&&t.State=="complete")
     .TakeLast(6).Select(t=>new{request=Clip(t.Question,1_000),reply=Clip(t.Reply,2_000)})})};
  return request;
 }
 public static IReadOnlyList<LocalReferenceProposal>Parse(LocalPassageContext context,string action,string json,
  LocalBibleEntry?target=null,IReadOnlyList<LocalBibleEntry>?acceptedReferences=null)
 {
  ValidateTarget(context,action,target);
  // An ask with no reply text yields no proposals. For any other action, empty or null json fails
  // parsing and becomes the InvalidDataException below.
  if(action=="ask"&&string.IsNullOrWhiteSpace(json))return[];
  // Parser, shape and missing-property failures are all turned into one InvalidDataException
  // stating that nothing was added.
  try{
   // The root must be an array of at most 12 entries, which matches the limit in the schema.
   // Nesting deeper than 8 is refused by the parser.
   using var document=JsonDocument.Parse(json??"",new()
   {MaxDepth=8});if(document.RootElement.ValueKind!=JsonValueKind.Array||document.RootElement.GetArrayLength()>12)throw new JsonException();
   var references=new List<LocalReferenceProposal>();
   foreach(var element in document.RootElement.EnumerateArray()){
    // Exact allow-listed fields only; localized/close variants and extra fields are model errors.
    string?Get(string name)=>element.GetProperty(name).ValueKind==JsonValueKind.String?element.GetProperty(name).GetString():
     throw new JsonException();
    var names=element.EnumerateObject().Select(p=>p.Name).ToArray();
    // An ask element must have exactly kind, title, body, aliases and quote. A non-ask element has
    // those four without kind, so adding kind gives either five names or, with four, trips the
    // Contains check. Repeated names are also rejected.
    if(names.Length!=(action=="ask"?5:4)||names.Distinct().Count()!=names.Length||names.Any(n=>n is not("kind"or"title"or"body"or"aliases"or"quote"))
     ||action!="ask"&&names.Contains("kind"))throw new JsonException();
    // Non-ask requests must omit the kind to use the action type.
    var type=action=="ask"?Get("kind")!:target?.EntryType
     ??action switch{"extract-character"=>"character","extract-place"=>"place",_=>"lore"};
    // An event body missing the heading gets '# Event' and a blank line put in front, as the
    // schema asks.
    var body=Get("body")!;if(action=="extract-event"&&!body.StartsWith("# Event\n",StringComparison.Ordinal))body="# Event\n\n"+body;
    var match=target;
    // For ask, a proposal is matched by title or alias overlap to an accepted entry of the same
    // series and type. Otherwise the match is the explicit target, if there is one.
    if(action=="ask"&&acceptedReferences is not null){
     var matches=acceptedReferences.Where(r=>r.SeriesId==context.SeriesId&&r.EntryType==type
      &&LocalAgentRules.NamesOverlap(Get("title")!,Get("aliases")!,r)).ToArray();
     // InvalidDataException is not in the catch filter, so this message reaches the caller
     // unchanged.
     if(matches.Length>1)throw new InvalidDataException(
      "Several references use this name or alias. Choose a reference for an Update request.");match=matches.SingleOrDefault();
    }
    // The proposal records the match's Id, Revision and a snapshot of it. With no match, the
    // proposal is a new entry with revision 0.
    references.Add(new(Guid.NewGuid(),type,Get("title")!,body,Get("aliases")!,Get("quote")!,
     match?.Id,match?.Revision??0,"pending",null){TargetSnapshot=match});
   }
   // An update may return at most one proposal.
   if(target is not null&&references.Count>1)throw new JsonException();
   // The proposals are checked by LocalAgentRules.Validate inside a synthetic completed turn.
   LocalAgentRules.Validate(new(Guid.NewGuid(),context,action,"","complete","",references,DateTimeOffset.UtcNow));
   return references;
  }catch(Exception ex)when(ex is JsonException or InvalidOperationException or KeyNotFoundException
   or ArgumentException){throw new InvalidDataException(
   "Belretor returned an unreadable reference proposal. Nothing has been added; try again.",ex);}
 }
 /// <summary>
 /// Keeps the first maximum characters. For example, a 1,500-character question is cut to 1,000.
 /// </summary>
 static string Clip(string text,int maximum)=>text.Length<=maximum?text:text[..maximum];
 static void ValidateTarget(LocalPassageContext context,string action,LocalBibleEntry?target)
 {
  // A target is required exactly when the action is update-character or update-lore, and it must
  // be in the context's series. update-lore accepts only place or lore entries.
  if(action is("update-character"or"update-lore")!=(target is not null)
   ||target is not null&&(target.SeriesId!=context.SeriesId||action=="update-character"
    &&target.EntryType!="character"||action=="update-lore"
    &&target.EntryType is not("place"or"lore")))
   throw new InvalidDataException("Choose a matching reference only for an Update action. Extraction creates a new proposal.");
 }
}
