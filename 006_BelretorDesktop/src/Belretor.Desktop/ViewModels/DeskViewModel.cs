/*
 * Tracks the open library, the selected book, its chapters, revisions, Bench passages and series
 * references, and the current editing session, rebuilding them as the user opens libraries, picks
 * books or chapters, splits, saves, restores or refreshes after cloud changes. Most switches first
 * flush the current session, then install a new ManuscriptSession wired to Notify, clear dependent
 * collections and call PublishDraftReplacement so DraftReplaced listeners reload the editor. Async
 * loads capture Library, Session or Book before awaiting and compare them afterward, discarding
 * results when the selection moved on. Reference loads also use a generation counter.
 */
using Belretor.Core.Library;
using Belretor.Domain;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace Belretor.Desktop.ViewModels;

public sealed class DeskViewModel : INotifyPropertyChanged
{
 /// <summary>
 /// Generation number for reference loads: ClearReferences increments it, and a
 /// RefreshReferencesAsync call keeps its entries only if the number is unchanged when its query
 /// returns.
 /// </summary>
 long referenceLoad;
 public event PropertyChangedEventHandler? PropertyChanged;
 public event Action? DraftReplaced;
 public event Action? ReferencesChanged;
 public IReadOnlyList<LocalBibleEntry> BibleEntries { get; private set; } = [];
 public ObservableCollection<LocalSeries> Series { get; } = [];
 public ObservableCollection<LocalBook> Books { get; } = [];
 public ObservableCollection<LocalChapterSummary> Chapters { get; } = [];
 public ObservableCollection<LocalChapterRevision> Revisions { get; } = [];
 public ObservableCollection<SavedPassageView> SavedPassages { get; } = [];
 /// <summary>
 /// With no library, Session stays null and every Session-dependent property falls back to its
 /// default text or false. SavedPassages changes raise Notify so HasSavedPassages is re-read.
 /// </summary>
 public DeskViewModel(ILocalLibrary? library = null)
 {
 Library = library;
 SavedPassages.CollectionChanged += (_, _) => Notify();
 if (library is not null)
 {
 Session = new Editing.ManuscriptSession(library);
 Session.Changed += Notify;
 }
 }
 public ILocalLibrary? Library { get; private set; }
 public Editing.ManuscriptSession? Session { get; private set; }
 public LocalBook? Book { get; private set; }
 private Localization.LocalizedText notice = new("");
 public string LibraryTitle => Library?.Info.Title ?? Localization.L10n.T("No library open");
 public string LibraryPath => Library?.DirectoryPath ?? Localization.L10n.T("Create a library or open an existing folder.");
 public bool HasLibrary => Library is not null;
 public bool HasBook => Book is not null;
 public bool HasSavedPassages => SavedPassages.Count > 0;
 public string SavedPassagesEmptyMessage => HasBook
 ? Localization.L10n.T("No Bench passages in this book yet.")
 : Localization.L10n.T("Choose a book to see its Bench passages.");
 public bool HasChapter => Session?.Current is not null;
 public bool HasConflict => Session?.State == Editing.ManuscriptState.Conflict;
 public string Status => Session?.Message ?? Localization.L10n.T("Desktop preview · No account needed");
 /// <summary>
 /// Counts runs of non-whitespace, so "Hi  there\n" gives 2; an absent session counts as an empty
 /// body.
 /// </summary>
 public string WordCount => Localization.L10n.F("Words: {0:N0}", Regex.Matches(Session?.Body ?? "", @"\S+").Count);
 public bool Busy { get; private set; }
 public string Notice => notice.ToString();
 public bool HasNotice => Notice.Length > 0;
 public void SetNotice(Localization.LocalizedText text) { notice = text; Notify(); }
 public void SetBusy(bool busy) { Busy = busy; Notify(); }
 /// <summary>
 /// A null property name tells bindings that every property may have changed, so each call re-reads
 /// them all.
 /// </summary>
 public void Notify() => PropertyChanged?.Invoke(this, new(null));
 public async Task<bool> OpenLibraryAsync(string path, bool create, string? title = null)
 {
 // If the current draft cannot be flushed, nothing is opened and the old library stays active.
 if (!await FlushAsync()) return false;
 // Reopening the folder already open is a no-op returning true; the path is made absolute and
 // stripped of a trailing separator before an exact string comparison with DirectoryPath.
 if (!create && Library is { } open && Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)) == open.DirectoryPath) return true;
 var next = await Task.Run(async () => create
 ? await Belretor.Persistence.Sqlite.LocalLibrary.CreateAsync(path, title)
 : await Belretor.Persistence.Sqlite.LocalLibrary.OpenAsync(path));
 var previous = Library;
 // All state is pointed at the new library before the previous one is disposed below.
 Library = next; Session = new(next); Session.Changed += Notify; Book = null; Chapters.Clear();
 SavedPassages.Clear();
 ClearReferences();
 PublishDraftReplacement();
 if (previous is not null) await previous.DisposeAsync();
 await RefreshBooksAsync();
 // Only the SQLite library reports an upgrade backup, and the notice shows its path.
 if (next is Belretor.Persistence.Sqlite.LocalLibrary sqlite && sqlite.UpgradeBackupPath is { } backup) SetNotice(Belretor.Desktop.Localization.L10n.M("Library upgraded. A backup from before the upgrade is at {0}", backup));
 Notify();
 return true;
 }
 public async Task RefreshBooksAsync()
 {
 var books = Library is null ? [] : await Library.ListBooksAsync();
 var series = Library is null ? [] : await Library.ListSeriesAsync();
 Books.Clear(); foreach (var b in books) Books.Add(b);
 Series.Clear(); foreach (var s in series) Series.Add(s);
 // The selected book is swapped for the freshly listed record with the same Id; if it is no longer
 // listed, the old object is kept.
 if (Book is not null) Book = books.FirstOrDefault(b => b.Id == Book.Id) ?? Book;
 Notify();
 }
 public async Task<bool> SelectBookAsync(LocalBook book)
 {
 if (book is null || !await FlushAsync()) return false;
 // Chapters are listed before any state changes, so a failing query leaves the previous book and
 // session in place.
 var chapters = await Library!.ListChaptersAsync(book.Id);
 Book = book; Session = new(Library); Session.Changed += Notify; Chapters.Clear(); SavedPassages.Clear();
 ClearReferences();
 foreach (var c in chapters) Chapters.Add(c);
 PublishDraftReplacement();
 await RefreshSavedPassagesAsync();
 await RefreshReferencesAsync();
 return true;
 }
 /// <summary>
 /// The caller's owns check is re-run after every await; once it returns false the request is stale
 /// and the method returns false without touching state.
 /// </summary>
 public async Task<bool> SelectExactSourceAsync(LocalBook book, LocalChapterSummary? chapter, Func<bool> owns)
 {
 var library = Library; var session = Session;
 if (library is null || !owns() || !await FlushAsync() || !owns() || !ReferenceEquals(Library, library) || !ReferenceEquals(Session, session)) return false;
 // Already on the requested book and chapter, where a null chapter matches a session with no
 // current chapter, counts as success without reloading.
 if (Book?.Id == book.Id && session?.Current?.Id == chapter?.Id) return true;
 var chapters = await library.ListChaptersAsync(book.Id);
 // A requested chapter must appear in the book's chapter list, otherwise nothing changes.
 if (!owns() || !ReferenceEquals(Library, library) || !ReferenceEquals(Session, session) || chapter is not null && chapters.All(c => c.Id != chapter.Id)) return false;
 // The candidate session is opened before anything is swapped, so a failed open keeps the current
 // session.
 var candidate = new Editing.ManuscriptSession(library);
 if (chapter is not null && !await candidate.OpenAsync(chapter.Id)) return false;
 if (!owns() || !ReferenceEquals(Library, library) || !ReferenceEquals(Session, session)) return false;
 Book = book; Session = candidate; Session.Changed += Notify; Chapters.Clear();
 foreach (var c in chapters) Chapters.Add(c);
 SavedPassages.Clear();
 ClearReferences();
 PublishDraftReplacement();
 if (chapter is not null) await RefreshRevisionsAsync();
 await RefreshSavedPassagesAsync();
 await RefreshReferencesAsync();
 return true;
 }
 void ClearReferences()
 {
 // Incrementing here invalidates any reference load still awaiting its query.
 referenceLoad++;
 BibleEntries = [];
 ReferencesChanged?.Invoke();
 }
 public async Task RefreshReferencesAsync()
 {
 var library = Library;
 var seriesId = Book?.SeriesId;
 ClearReferences();
 // The generation is read after this call's own clear. If call A sets it to 1 and call B to 2, A's
 // entries arrive with load 1, differ from 2 and are dropped.
 var load = referenceLoad;
 if (library is null || seriesId is null) return;
 try
 {
 var entries = await library.ListBibleEntriesAsync(seriesId.Value);
 // Besides the generation, the library and the selected book's series must still be the ones
 // queried.
 if (load == referenceLoad && ReferenceEquals(Library, library) && Book is { } current && current.SeriesId == seriesId)
 {
 BibleEntries = entries;
 ReferencesChanged?.Invoke();
 }
 }
 catch (Exception exception)
 {
 Belretor.Desktop.Diagnostics.DesktopSentry.Capture(exception, Belretor.Desktop.Diagnostics.DesktopOperation.ReferenceLoad);
 // The failure is always reported to diagnostics, but the user sees a notice only if this load is
 // still the current one.
 if (load == referenceLoad && ReferenceEquals(Library, library) && Book is { } affected && affected.SeriesId == seriesId)
 SetNotice(Localization.L10n.M("Series reference could not be loaded: {0}. Your draft remains available.", Localization.L10n.Error(exception)));
 }
 }
 public async Task RefreshSavedPassagesAsync()
 {
 var library = Library;
 var book = Book;
 // Cleared before the await so the previous book's passages never stay visible while loading.
 SavedPassages.Clear();
 if (library is null || book is null) return;
 try
 {
 var saved = await library.ListSavedPassagesAsync(book.Id);
 // Results are dropped if the library or book changed during the query.
 if (ReferenceEquals(Library, library) && Book?.Id == book.Id)
 foreach (var passage in saved) SavedPassages.Add(new(passage));
 }
 catch (Exception exception)
 {
 Belretor.Desktop.Diagnostics.DesktopSentry.Capture(exception, Belretor.Desktop.Diagnostics.DesktopOperation.BenchLoad);
 SetNotice(Localization.L10n.M("Bench could not be loaded: {0}. Preserved passages remain in the library. Reopen Writing tools to retry.", Localization.L10n.Error(exception)));
 }
 }
 public async Task<bool> SelectChapterAsync(LocalChapterSummary? chapter)
 {
 if (chapter is null || Session is null) return false;
 var ok = await Session.OpenAsync(chapter.Id);
 // The editor and revision list are refreshed only after a successful open; Notify runs either way
 // so status text updates.
 if (ok) { PublishDraftReplacement(); await RefreshRevisionsAsync(); }
 Notify();
 return ok;
 }
 public async Task<LocalBook> CreateBookAsync(string title, Guid? seriesId = null)
 {
 // A series Id creates the book inside that series; otherwise a standalone book.
 var book = seriesId is { } id ? await Library!.CreateSeriesBookAsync(id, title) : await Library!.CreateBookAsync(title);
 await RefreshBooksAsync();
 await SelectBookAsync(book);
 return book;
 }
 public async Task<LocalChapterSummary> CreateChapterAsync(string title)
 {
 // A failed flush becomes an IOException carrying the session's status message.
 if (!await FlushAsync()) throw new IOException(Status);
 var chapter = await Library!.CreateChapterAsync(Book!.Id, title);
 // The new chapter starts with a word count of 0.
 var summary = new LocalChapterSummary(chapter.Id, chapter.BookId, chapter.Title, chapter.SortOrder, chapter.Revision, 0);
 Chapters.Add(summary); await SelectChapterAsync(summary); return summary;
 }
 public async Task<bool> FlushAsync() => Session is null || await Session.FlushAsync();
 public async Task<bool> SplitChapterAsync(int breakOffset, string breakMarkdown)
 {
 if (Session is null || Book is null) return false;
 // Default title starts at count plus one and skips titles already used, ignoring case: with three
 // chapters and an existing "Chapter 4", the new one is "Chapter 5".
 var number = Chapters.Count + 1;
 while (Chapters.Any(c => string.Equals(c.Title, Localization.L10n.F("Chapter {0}", number), StringComparison.OrdinalIgnoreCase))) number++;
 var split = await Session.SplitAsync(breakOffset, breakMarkdown, Localization.L10n.F("Chapter {0}", number));
 if (split?.Next is not { } next) return false;
 PublishDraftReplacement();
 // The original's summary is recomputed, chapters ordered after it shift down by one, the new
 // chapter is appended, and the list is re-sorted by SortOrder.
 var ordered = Chapters.Select(c => c.Id == split.Original.Id ? Summary(split.Original) : c.SortOrder > split.Original.SortOrder ? c with { SortOrder = c.SortOrder + 1 } : c)
 .Append(Summary(next)).OrderBy(c => c.SortOrder).ToList();
 Chapters.Clear();
 foreach (var c in ordered) Chapters.Add(c);
 await RefreshRevisionsAsync();
 return true;
 }
 static LocalChapterSummary Summary(LocalChapter chapter) => new(chapter.Id, chapter.BookId, chapter.Title, chapter.SortOrder, chapter.Revision,
 Regex.Matches(chapter.BodyMarkdown, @"\S+").Count);
 /// <summary>
 /// The source label goes to the session; summary and revisions are refreshed only when the save
 /// succeeds.
 /// </summary>
 public async Task SaveAsync(string source = "save") { if (Session is null) return; if (await Session.SaveAsync(source)) { UpdateChapterSummary(); await RefreshRevisionsAsync(); } Notify(); }
 public async Task RefreshRevisionsAsync()
 {
 Revisions.Clear();
 try
 {
 // With a current chapter, a library is assumed open.
 if (Session?.Current is { } chapter)
 foreach (var item in await Library!.ListRevisionsAsync(chapter.Id)) Revisions.Add(item);
 }
 catch (Exception exception)
 {
 Belretor.Desktop.Diagnostics.DesktopSentry.Capture(exception, Belretor.Desktop.Diagnostics.DesktopOperation.RevisionHistory);
 Revisions.Clear();
 SetNotice(Localization.L10n.M("Revision history could not be loaded: {0}. Your draft remains available.", Localization.L10n.Error(exception)));
 }
 }
 /// <summary>
 /// Restore flushes first; on success the editor text, chapter summary and revisions are all
 /// replaced.
 /// </summary>
 public async Task RestoreAsync(LocalChapterRevision revision) { if (Session is null || !await FlushAsync()) return; if (await Session.RestoreAsync(revision.Id)) { PublishDraftReplacement(); UpdateChapterSummary(); await RefreshRevisionsAsync(); } Notify(); }
 void UpdateChapterSummary()
 {
 if (Session?.Current is not { } chapter) return;
 if (Chapters.FirstOrDefault(c => c.Id == chapter.Id) is not { } old) return;
 // Replacing by index updates the entry in place rather than removing and re-adding it.
 Chapters[Chapters.IndexOf(old)] = new(chapter.Id, chapter.BookId, chapter.Title, chapter.SortOrder, chapter.Revision,
 Regex.Matches(chapter.BodyMarkdown, @"\S+").Count);
 }
 /// <summary>
 /// The chapter list is re-queried only when the reload ends in the Saved state.
 /// </summary>
 public async Task ReloadAsync() { if (Session is null) return; await Session.ReloadAsync(); PublishDraftReplacement(); await RefreshRevisionsAsync(); if (Session.State == Editing.ManuscriptState.Saved && Library is not null && Book is not null) { var chapters = await Library.ListChaptersAsync(Book.Id); Chapters.Clear(); foreach (var c in chapters) Chapters.Add(c); } }
 /// <summary>
 /// Revisions belong to the previous draft, so they are cleared; callers reload them when a chapter
 /// is open.
 /// </summary>
 void PublishDraftReplacement() { Revisions.Clear(); DraftReplaced?.Invoke(); Notify(); }
 public async Task RefreshAfterCloudAsync()
 {
 var library = Library; var session = Session;
 var selectedBook = Book;
 // Cloud data is skipped while there are unsaved edits, a save in progress or a conflict, so it
 // never overwrites local work.
 if (library is null || session?.IsDirty == true || session?.State is Editing.ManuscriptState.Saving or Editing.ManuscriptState.Conflict) return;
 var books = await library.ListBooksAsync();
 var series = await library.ListSeriesAsync();
 var book = selectedBook is null ? null : books.FirstOrDefault(b => b.Id == selectedBook.Id);
 var chapters = book is null ? [] : await library.ListChaptersAsync(book.Id);
 var current = session?.Current;
 // A replacement session is opened only if the current chapter still exists in the refreshed list.
 var refreshed = current is not null && chapters.Any(c => c.Id == current.Id) ? new Editing.ManuscriptSession(library) : null;
 // If the chapter cannot be loaded, everything stays as it was and the session's message is shown.
 if (refreshed is not null && !await refreshed.OpenAsync(current!.Id))
 {
 SetNotice(Localization.L10n.M("Cloud refresh could not load the active chapter: {0}. Your draft remains available.", refreshed.Message));
 return;
 }
 // Same checks repeated after the awaits, since the user may have switched or edited meanwhile.
 if (!ReferenceEquals(Library, library) || !ReferenceEquals(Session, session) || Book?.Id != selectedBook?.Id || Session?.IsDirty == true || Session?.State is Editing.ManuscriptState.Saving or Editing.ManuscriptState.Conflict) return;
 Books.Clear(); foreach (var b in books) Books.Add(b);
 Series.Clear(); foreach (var s in series) Series.Add(s);
 Book = book;
 Chapters.Clear(); foreach (var c in chapters) Chapters.Add(c);
 if (Session?.Current is not null)
 {
 // When the chapter vanished, an empty session with no current chapter takes its place.
 Session = refreshed ?? new Editing.ManuscriptSession(library);
 Session.Changed += Notify;
 // The editor is replaced only when the chapter disappeared or its title or body differ from the
 // loaded draft.
 if (refreshed is null || session!.Title != refreshed.Title || session.Body != refreshed.Body) PublishDraftReplacement();
 }
 if (Session?.Current is null) Revisions.Clear(); else await RefreshRevisionsAsync();
 await RefreshSavedPassagesAsync();
 await RefreshReferencesAsync();
 Notify();
 }
 /// <summary>
 /// Only disposes the library; it does not flush the session or clear Library, Book or the
 /// collections.
 /// </summary>
 public async Task CloseAsync() { if (Library is not null) await Library.DisposeAsync(); }
}
