/*
 * Creates, imports and lists books in a SQLite-backed library, alongside disposal, chapter lookup
 * and knowledge-record access for the same partial class. Each public operation hands its work and
 * the cancellation token to Within. Creating or importing a book checks an optional target series,
 * picks the next book sort order, and inserts the series (for standalone books), the book and a
 * 'book_created' outbox row in one transaction. Import first validates the input into a snapshot
 * and writes the original manuscript file to disk. It then inserts empty chapters and their save
 * intents, then stores publishing settings and assets. If the commit never happens, it removes the
 * written file and any directories it created.
 */
using System.Linq;
using Dapper;
using Belretor.Core.Library;
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace Belretor.Persistence.Sqlite;
public sealed partial class LocalLibrary : ILocalAgentLibrary, ILocalBookAnalysisLibrary, Belretor.Core.Cloud.ICloudSyncLibrary, ILocalContinuityLibrary, ILocalConversationLibrary, ILocalLibrary, IAsyncDisposable, ILocalDerivedChangeSource, ILocalKnowledgeLibrary, ILocalProposalQueueLibrary, ILocalAgentProposalLibrary, ILocalProposalReviewLibrary, ILocalSeriesGuidanceLibrary {
 /// <summary>
 /// The disposed flag, read and set under boundary, makes repeated calls return without disposing
 /// twice. The inner finally disposes writerLock even when disposing db throws.
 /// </summary>
 public async ValueTask DisposeAsync() {
  await boundary.WaitAsync().ConfigureAwait(false);
  try {
   if (disposed) return;
   disposed = true;
   try { await db.DisposeAsync().ConfigureAwait(false); } finally { await writerLock.DisposeAsync().ConfigureAwait(false); }
  } finally { boundary.Release(); }
 }
 /// <summary>
 /// Rejects null, empty and whitespace-only titles, plus any title holding a control character;
 /// "Part\t1" fails on the tab.
 /// </summary>
 static void ValidateTitle(string title) { if (string.IsNullOrWhiteSpace(title) || title.Any(char.IsControl)) throw new ArgumentException("Enter a title with visible text and no control characters.", nameof(title)); }
 /// <summary>
 /// Sorting by sort_order and then id gives books that share a sort order a stable order.
 /// </summary>
 public Task<IReadOnlyList<LocalBook>> ListBooksAsync(CancellationToken cancellationToken=default)=>Within<IReadOnlyList<LocalBook>>(() => db.Query<BookRow>("SELECT id Id,series_id SeriesId,title Title,sort_order SortOrder,cover_asset CoverAsset FROM books ORDER BY sort_order,id").Select(x=>x.Model()).ToList(), cancellationToken);
 public Task<LocalBook> CreateBookAsync(string title,CancellationToken cancellationToken=default)=>CreateBookCoreAsync(null,title,cancellationToken);
 public Task<LocalBook> CreateSeriesBookAsync(Guid seriesId,string title,CancellationToken cancellationToken=default)=>CreateBookCoreAsync(seriesId,title,cancellationToken);

 /// <summary>
 /// The title is validated before Within, so a bad title throws at the call itself and no database
 /// work starts.
 /// </summary>
 Task<LocalBook> CreateBookCoreAsync(Guid? seriesId, string title, CancellationToken cancellationToken) {
  ValidateTitle(title);
  return Within(() => {
   // A given series id must name a row whose kind is "series". A missing row yields null and a
   // standalone row yields "standalone", so both are rejected.
   if (seriesId is { } selected && db.ExecuteScalar<string>("SELECT kind FROM series WHERE id=@id",new{id=selected.ToString()})!="series") throw new InvalidDataException("Choose an existing series. Standalone books keep their own continuity workspace.");
   // The sort order is read before the transaction: with no books COALESCE gives 0, and with a
   // maximum of 4 the new book gets 5. Without a series id a fresh GUID becomes the standalone
   // series id.
   var item=new LocalBook(Guid.NewGuid(),seriesId??Guid.NewGuid(),title,db.ExecuteScalar<int>("SELECT COALESCE(MAX(sort_order)+1,0) FROM books"));
   using var tx=db.BeginTransaction();
   // A standalone book gets its own series row, titled like the book and placed after the last
   // series.
   if (seriesId is null) db.Execute("INSERT INTO series(id,title,kind,sort_order) VALUES(@id,@title,'standalone',(SELECT COALESCE(MAX(sort_order)+1,0) FROM series))",new{id=item.SeriesId.ToString(),title},tx);
   db.Execute("INSERT INTO books(id,series_id,title,sort_order) VALUES(@id,@series,@title,@sort)",new{id=item.Id.ToString(),series=item.SeriesId.ToString(),title,sort=item.SortOrder},tx);
   // The outbox row has no chapter and revision 0, with a new operation id on each call.
   db.Execute("INSERT INTO change_outbox(operation_id,chapter_id,revision,kind,created_at) VALUES(@id,NULL,0,'book_created',@now)",new{id=Guid.NewGuid().ToString(),now=Now()},tx);
   tx.Commit(); return item;
  }, cancellationToken);
 }
 /// <summary>
 /// Round-trip "O" format of UTC time, so the stamp carries a +00:00 offset.
 /// </summary>
 static string Now()=>DateTimeOffset.UtcNow.ToString("O");

 /// <summary>
 /// The join supplies each chapter's series id; rows are ordered by book, then by chapter sort
 /// order, then by id.
 /// </summary>
 List<ChapterRow> ChapterRows()=>db.Query<ChapterRow>(@"SELECT c.id Id,c.book_id BookId,b.series_id SeriesId,c.title Title,c.sort_order SortOrder,
       c.revision Revision,c.content_hash ContentHash,c.word_count WordCount
FROM chapters c JOIN books b ON b.id=c.book_id ORDER BY b.sort_order,c.sort_order,c.id").ToList();
 /// <summary>
 /// Throws instead of returning null when the chapter id has no row.
 /// </summary>
 ChapterRow FindChapter(string id)=>db.QuerySingleOrDefault<ChapterRow>(@"SELECT c.id Id,c.book_id BookId,b.series_id SeriesId,c.title Title,c.sort_order SortOrder,
       c.revision Revision,c.content_hash ContentHash,c.word_count WordCount
FROM chapters c JOIN books b ON b.id=c.book_id WHERE c.id=@id",new{id})??throw new InvalidDataException($"Chapter {id} was not found. Reload the library before continuing.");
 /// <summary>
 /// Parsing each stored id as a GUID and printing it back gives the canonical form and throws on
 /// any value that is not a GUID. The result is
 /// series/&lt;series&gt;/books/&lt;book&gt;/chapters/&lt;chapter&gt;.md.
 /// </summary>
 string ChapterPath(ChapterRow row)=>files.PathFor("series",Guid.Parse(row.SeriesId).ToString(),"books",Guid.Parse(row.BookId).ToString(),"chapters",Guid.Parse(row.Id)+".md");

 public Task<LocalBook> ImportBookAsync(LocalBookImport import, CancellationToken cancellationToken = default) {
  cancellationToken.ThrowIfCancellationRequested();
  // Validation runs before Within and returns a snapshot whose chapter, font and image collections
  // are copied arrays.
  var snapshot = ValidateImport(import);
  return Within(() => {
   if (snapshot.SeriesId is { } selected && db.ExecuteScalar<string>("SELECT kind FROM series WHERE id=@id",new{id=selected.ToString()})!="series") throw new InvalidDataException("Choose an existing series. Standalone books keep their own continuity workspace.");
   var book=new LocalBook(Guid.NewGuid(),snapshot.SeriesId??Guid.NewGuid(),snapshot.Title,db.ExecuteScalar<int>("SELECT COALESCE(MAX(sort_order)+1,0) FROM books"));
   // committed is set only after the commit succeeds; the finally relies on it to decide whether
   // the written source file must be removed.
   bool committed=false;
   string? sourcePath=null;
   List<string> createdSourceDirectories=[];
   try {
    cancellationToken.ThrowIfCancellationRequested();
    // The source file is written before the transaction opens, and each directory created for it
    // is recorded in createdSourceDirectories.
    if (snapshot.Source is not null) sourcePath=WriteImportSource(book,snapshot.Source,createdSourceDirectories);
    cancellationToken.ThrowIfCancellationRequested();
    using var tx=db.BeginTransaction();
    if (snapshot.SeriesId is null) db.Execute("INSERT INTO series(id,title,kind,sort_order)\nVALUES(@id,@title,'standalone',(SELECT COALESCE(MAX(sort_order)+1,0) FROM series))",new{id=book.SeriesId.ToString(),title=book.Title},tx);
    db.Execute("INSERT INTO books(id,series_id,title,sort_order) VALUES(@id,@series,@title,@sort)",new{id=book.Id.ToString(),series=book.SeriesId.ToString(),title=book.Title,sort=book.SortOrder},tx);
    // Chapter rows start empty, at revision 0 with the hash of an empty string. The imported body
    // goes to InsertIntent as a "save" intent inside the same transaction.
    string emptyHash=LibraryFiles.Hash(string.Empty);
    var chapterIds=new List<Guid>();
    for (int i=0;i<snapshot.Chapters.Count;i++) {
     cancellationToken.ThrowIfCancellationRequested();
     var imported=snapshot.Chapters[i];
     // Sort order is the chapter's index, so chapters keep the import order: the first gets 0, the
     // second 1.
     var chapter=new LocalChapter(Guid.NewGuid(),book.Id,book.SeriesId,imported.Title,i,0,string.Empty,emptyHash);
     chapterIds.Add(chapter.Id);
     db.Execute("INSERT INTO chapters(id,book_id,title,sort_order,revision,content_hash,word_count)\nVALUES(@id,@book,@title,@sort,0,@hash,0)",new{id=chapter.Id.ToString(),book=book.Id.ToString(),title=chapter.Title,sort=i,hash=emptyHash},tx);
     InsertIntent(chapter,imported.Title,imported.BodyMarkdown,"save",false,tx);
    }
    // Settings are built after the chapter ids exist, because their metadata keys are remapped to
    // those ids.
    var settings=ImportPublishingSettings(snapshot,chapterIds);
    if (settings is not null) StorePublishingSettings(book.Id,settings,tx);
    foreach (var font in snapshot.PublishingFonts) StorePublishingFont(book.Id,font,tx);
    foreach (var image in snapshot.PublishingImages) StorePublishingImage(book.Id,image,tx);
    // A single publishing outbox entry covers all imported fonts and images, and it is written
    // only when at least one exists.
    if (snapshot.PublishingFonts.Count+snapshot.PublishingImages.Count>0) PublishingOutbox(book.Id,"publishing_assets_imported",tx);
    db.Execute("INSERT INTO change_outbox(operation_id,chapter_id,revision,kind,created_at)\nVALUES(@id,NULL,0,'book_created',@now)",new{id=Guid.NewGuid().ToString(),now=Now()},tx);
    // This is the last point where cancellation still undoes the import; after the commit it no
    // longer can.
    cancellationToken.ThrowIfCancellationRequested();
    tx.Commit();
    committed=true;
    // RecoverPending runs after committed is set, so a failure here keeps the stored source file.
    RecoverPending();
    return book;
   } finally {
    if (!committed) RemoveUncommittedImportSource(sourcePath,createdSourceDirectories);
   }
  }, cancellationToken);
 }
 static LocalBookImport ValidateImport(LocalBookImport import) {
  ArgumentNullException.ThrowIfNull(import);
  ValidateImportTitle(import.Title);
  ArgumentNullException.ThrowIfNull(import.Chapters);
  // The count is checked on the input and again on the copied array, so later steps use a snapshot
  // that was itself checked.
  if (import.Chapters.Count is 0 or>200) throw new ArgumentException("Import between 1 and 200 chapters into a new book.",nameof(import));
  var chapters=import.Chapters.ToArray();
  if (chapters.Length is 0 or>200) throw new ArgumentException("Import between 1 and 200 chapters into a new book.",nameof(import));
  long characters=0;
  bool hasText=false;
  foreach (var chapter in chapters) {
   ArgumentNullException.ThrowIfNull(chapter);
   ValidateImportTitle(chapter.Title);
   if (chapter.Number is<0 || chapter.Kind is not("chapter" or "numbered" or "prologue" or "epilogue" or "unnumbered" or "part" or "front_matter" or "back_matter")) throw new ArgumentException("Choose a valid imported chapter kind and non-negative number.",nameof(import));
   ArgumentNullException.ThrowIfNull(chapter.BodyMarkdown);
   // Sizes are summed as UTF-8 bytes across all chapters and checked after each one. The limit is
   // 80 × 1024 × 1024 = 83,886,080 bytes.
   characters += ImportUtf8.GetByteCount(chapter.BodyMarkdown);
   if (characters>80L*1024*1024) throw new ArgumentException("The imported manuscript must be no larger than 80 MB of UTF-8 text.",nameof(import));
   // Whitespace-only chapters are allowed as long as at least one other chapter holds text.
   hasText|=!string.IsNullOrWhiteSpace(chapter.BodyMarkdown);
  }
  if (!hasText) throw new ArgumentException("Include at least one chapter containing manuscript text.",nameof(import));
  LocalImportSource? source=null;
  if (import.Source is not null) {
   ArgumentException.ThrowIfNullOrWhiteSpace(import.Source.FileName);
   if (import.Source.FileName.Length>500 || import.Source.FileName.Any(char.IsControl)) throw new ArgumentException("Choose an original manuscript with a valid filename.",nameof(import));
   ImportUtf8.GetByteCount(import.Source.FileName);
   // The extension is lowercased first, so "Draft.PDF" passes as ".pdf".
   var extension=Path.GetExtension(import.Source.FileName).ToLowerInvariant();
   if (extension is not(".epub" or ".pdf" or ".docx")) throw new ArgumentException("Choose an EPUB, PDF or Word document.",nameof(import));
   ArgumentNullException.ThrowIfNull(import.Source.Bytes);
   if (import.Source.Bytes.Length==0 || import.Source.Bytes.Length > MaximumPublishingFontBytes) throw new ArgumentException("The original manuscript must be no larger than 20 MB.",nameof(import));
   // The spread copies the bytes into a new array, so later changes to the caller's array do not
   // reach the stored file.
   source=import.Source with { Bytes = [.. import.Source.Bytes] };
  }
  if (import.PublishingSettings is not null) ValidatePublishingSettings(import.PublishingSettings);
  ArgumentNullException.ThrowIfNull(import.PublishingFonts);
  ArgumentNullException.ThrowIfNull(import.PublishingImages);
  var fonts=import.PublishingFonts.ToArray().Select(ValidatePublishingFont).ToArray();
  var images=import.PublishingImages.ToArray().Select(ValidatePublishingImage).ToArray();
  // Fonts are capped at 64 and images at 512, with each group at most 100 MiB in total. Font
  // filenames must be unique ignoring case ("A.ttf" clashes with "a.TTF"), while image paths are
  // compared case-sensitively.
  if (fonts.Length>64 || images.Length>512 || fonts.Sum(x=>x.Bytes.LongLength)>100L*1024*1024 || images.Sum(x=>x.Bytes.LongLength)>100L*1024*1024 || fonts.Select(x=>x.FileName).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=fonts.Length || images.Select(x=>x.Path).Distinct(StringComparer.Ordinal).Count()!=images.Length) throw new ArgumentException("The imported publication contains duplicate or excessive assets.",nameof(import));
  return import with { Chapters = chapters, Source = source, PublishingFonts = fonts, PublishingImages = images };
 }

 /// <summary>
 /// Returns null only when no settings were supplied and every chapter has kind "chapter" with no
 /// number; otherwise default settings are filled in.
 /// </summary>
 static LocalPublishingSettings? ImportPublishingSettings(LocalBookImport import,IReadOnlyList<Guid> chapterIds) {
  var settings=import.PublishingSettings;
  bool hasMetadata=import.Chapters.Any(x=>x.Number is not null||x.Kind is not "chapter");
  if (settings is null && !hasMetadata) return null;
  settings??=new LocalPublishingSettings();
  using var document=JsonDocument.Parse(settings.ChapterMetadataJson);
  var metadata=new Dictionary<string,JsonElement>(StringComparer.Ordinal);
  foreach (var property in document.RootElement.EnumerateObject()) {
   // A key that parses as a valid chapter index is remapped to that chapter's new id; for example,
   // "0" becomes the first chapter's GUID. Any other key is kept unchanged.
   var key=int.TryParse(property.Name,out var index)&&index>=0&&index<chapterIds.Count?chapterIds[index].ToString():property.Name;
   // Clone detaches the element from the document, which is disposed when this method returns.
   metadata[key]=property.Value.Clone();
  }
  for (int i=0;i<import.Chapters.Count;i++) {
   var chapter=import.Chapters[i];
   if (chapter.Number is null && chapter.Kind=="chapter") continue;
   // Chapters with a number or a non-default kind overwrite any entry already stored under their
   // id with {number, kind}.
   metadata[chapterIds[i].ToString()]=JsonSerializer.SerializeToElement(new {number=chapter.Number,kind=chapter.Kind});
  }
  var result=settings with { ChapterMetadataJson=JsonSerializer.Serialize(metadata) };
  ValidatePublishingSettings(result);
  return result;
 }
 /// <summary>
 /// Adds a 500-character limit to the rules applied by ValidateTitle.
 /// </summary>
 static void ValidateImportTitle(string title) { ValidateTitle(title); if (title.Length>500) throw new ArgumentException("Import titles must be no longer than 500 characters.",nameof(title)); ImportUtf8.GetByteCount(title); }

 string WriteImportSource(LocalBook book,LocalImportSource source,List<string> createdDirectories) {
  string relative=files.PathFor("series",book.SeriesId.ToString(),"books",book.Id.ToString(),"import","source"+Path.GetExtension(source.FileName).ToLowerInvariant());
  var missing=new Stack<string>();
  // Walks upward from the file's directory until it reaches DirectoryPath or an existing
  // directory, collecting each missing one.
  for (var directory=Path.GetDirectoryName(relative)!;directory!=DirectoryPath&&!Directory.Exists(directory);directory=Path.GetDirectoryName(directory)!) missing.Push(directory);
  // Stack enumeration pops the most recently pushed entry first, so parents are created before
  // their children.
  foreach (var directory in missing) {
   Directory.CreateDirectory(files.PathFor(Path.GetRelativePath(DirectoryPath,directory)));
   createdDirectories.Add(directory);
  }
  // A random suffix in the temporary name, together with FileMode.CreateNew, keeps this write from
  // opening an existing file.
  var temporary=files.PathFor(Path.GetRelativePath(DirectoryPath, relative+"."+Guid.NewGuid().ToString("N")+".tmp"));
  try {
   using (var file=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)) {
    file.Write(source.Bytes);
    file.Flush(flushToDisk:true);
   }
   // The file is flushed to disk before being moved into place. Without an overwrite flag,
   // File.Move fails if a file already exists at the destination.
   File.Move(temporary,files.PathFor(Path.GetRelativePath(DirectoryPath,relative)));
   return relative;
  } finally { if (File.Exists(temporary)) File.Delete(temporary); }
 }

 /// <summary>
 /// Directories are removed in reverse order of creation, deepest first, and only when empty, so a
 /// directory holding other entries stays.
 /// </summary>
 void RemoveUncommittedImportSource(string? sourcePath,List<string> createdDirectories) {
  if (sourcePath is not null) File.Delete(files.PathFor(Path.GetRelativePath(DirectoryPath,sourcePath)));
  foreach (var directory in createdDirectories.AsEnumerable().Reverse()) {
   var physical=files.PathFor(Path.GetRelativePath(DirectoryPath,directory));
   if (Directory.Exists(physical) && !Directory.EnumerateFileSystemEntries(physical).Any()) Directory.Delete(physical);
  }
 }

 /// <summary>
 /// Each knowledge listing first checks the series with RequireReferenceSeries, then reads that
 /// record kind filtered by series_id.
 /// </summary>
 public Task<IReadOnlyList<LocalKnowledgeEntity>> ListKnowledgeEntitiesAsync(Guid seriesId, CancellationToken ct = default) => Within(() => { RequireReferenceSeries(seriesId); return ReadContinuityRecords<LocalKnowledgeEntity>("knowledge-entity","series_id",seriesId); }, ct);
 public Task<IReadOnlyList<LocalKnowledgeClaim>> ListKnowledgeClaimsAsync(Guid seriesId, CancellationToken ct = default) => Within(() => { RequireReferenceSeries(seriesId); return ReadContinuityRecords<LocalKnowledgeClaim>("knowledge-claim","series_id",seriesId); }, ct);
 public Task<IReadOnlyList<LocalKnowledgeDecision>> ListKnowledgeDecisionsAsync(Guid seriesId, CancellationToken ct = default) => Within(() => { RequireReferenceSeries(seriesId); return ReadContinuityRecords<LocalKnowledgeDecision>("knowledge-decision","series_id",seriesId); }, ct);
 /// <summary>
 /// The true result only gives Within a value to return; callers receive a plain Task.
 /// </summary>
 public Task ReconcileContinuityContextAsync(Guid seriesId,string kind,Guid recordId,string expectedRecordHash,string expectedDecisions,bool allow=true,CancellationToken ct=default) => Within(() => { RecordReferenceDecisions(seriesId,expectedDecisions,kind,recordId,expectedRecordHash,allow); return true; },ct);

 public Task<LocalKnowledgeEntity> SaveKnowledgeEntityAsync(LocalKnowledgeEntity entity,CancellationToken ct=default) => Within(() => SaveContinuityEntity(entity),ct);
}
