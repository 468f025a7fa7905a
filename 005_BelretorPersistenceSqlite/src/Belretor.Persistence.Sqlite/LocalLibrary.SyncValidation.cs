/*
 * Checks cloud sync records before they enter the local library, and reads and writes continuity
 * data for series and books. ValidateSyncRecord checks one record. Continuity kinds go to
 * ContinuityRecords. Every other record must pass a checksum, match its key to its kind, satisfy
 * rules for its kind, and re-serialize to exactly its own payload. ValidateSyncGraph runs those
 * checks over a complete library and then verifies cross-record references. The continuity methods
 * run through Within, confirm that the owning series or book exists, and write inside a
 * transaction; activeContinuityRuns records which runs this process currently has running.
 */
using System.Collections.Concurrent;
using System.Data;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Belretor.Core.Cloud;
using Belretor.Core.Library;
using Microsoft.Data.Sqlite;

namespace Belretor.Persistence.Sqlite;
public sealed partial class LocalLibrary : ILocalLibrary, ILocalDerivedChangeSource, ILocalAgentLibrary, ILocalBookAnalysisLibrary, ICloudSyncLibrary, ILocalContinuityLibrary, ILocalConversationLibrary, IAsyncDisposable, ILocalKnowledgeLibrary, ILocalProposalQueueLibrary, ILocalAgentProposalLibrary, ILocalProposalReviewLibrary, ILocalSeriesGuidanceLibrary
{
    /// <summary>
    /// Throws InvalidDataException on the first failed rule and returns normally when the record is
    /// acceptable; the local helpers close over record.
    /// </summary>
    static void ValidateSyncRecord(CloudSyncRecord record)
    {
        // The key must be the kind, a slash and the Guid's default text, e.g. "book/" followed by
        // the id; an empty Guid is never accepted.
        void Identity(Guid id) { if (id == Guid.Empty || record.Key != record.Kind + "/" + id) throw new InvalidDataException("A cloud record does not match its stable identity."); }
        void Text(string text)
        {
            if (text is null) throw new InvalidDataException("A cloud text field is missing.");
            // The encoded bytes are discarded; encoding runs only so that an
            // EncoderFallbackException can be turned into a data error.
            try { _ = LibraryFiles.Encode(text); } catch (EncoderFallbackException ex) { throw new InvalidDataException("A cloud text field is not valid Unicode.", ex); }
        }
        // Titles with a tab, newline or any other control character fail, as do empty or
        // whitespace-only titles.
        void Title(string title) { if (string.IsNullOrWhiteSpace(title) || title.Any(char.IsControl)) throw new InvalidDataException("A cloud record has an invalid title."); Text(title); }
        // Continuity kinds return here, so the checksum and kind checks below never run for them
        // in this method.
        if (record is not null && ContinuityRecords.IsKind(record.Kind)) { ContinuityRecords.Validate(record); return; }
        // The hash is recomputed from the payload, so an edited payload fails even when its key
        // and kind are consistent.
        if (record is null || record.Payload is null || record.Hash != CloudSyncRecord.ContentHash(record.Payload) || record.Key is null || record.Kind is null || !record.Key.StartsWith(record.Kind + "/", StringComparison.Ordinal))
            throw new InvalidDataException("A cloud record failed its checksum or identity check.");
        if (record.Deleted)
        {
            // A deletion is a tombstone: its payload must be empty and its kind must be one of the
            // eight listed.
            if (record.Payload.Length != 0 || record.Kind is not ("series" or "book" or "chapter" or "passage" or "bible" or "asset" or "revision" or "conversation")) throw new InvalidDataException("A cloud deletion record is invalid.");
            // Slicing from 6 drops the "asset/" prefix. For other kinds the rest of the key must
            // be a non-empty Guid in "D" form; e.g. "chapter/" is 8 characters, so parsing starts
            // at index 8.
            if (record.Kind == "asset") ValidateAssetPath(record.Key[6..]);
            else if (!Guid.TryParseExact(record.Key[(record.Kind.Length + 1)..], "D", out var deleted) || deleted == Guid.Empty) throw new InvalidDataException("A cloud deletion identity is invalid.");
            return;
        }
        // Holds the decoded object so that it can be re-serialized and compared with the raw
        // payload after the switch.
        object canonical;
        switch (record.Kind)
        {
            case "series": { var r = Decode<SyncSeries>(record); canonical = r; Identity(r.Id); Title(r.Title); if (r.Kind is not ("series" or "standalone")) throw new InvalidDataException("A cloud series kind is invalid."); break; }
            // A cover must name a content-addressed image: 64 lowercase hex digits plus .png or
            // .jpg.
            case "book": { var r = Decode<SyncBook>(record); canonical = r; Identity(r.Id); Title(r.Title); if (r.CoverAsset is not null && !Regex.IsMatch(r.CoverAsset, @"\A[a-f0-9]{64}\.(png|jpg)\z")) throw new InvalidDataException("A cloud cover reference is invalid."); break; }
            case "chapter": { var r = Decode<SyncChapter>(record); canonical = r; Identity(r.Id); Title(r.Title); Text(r.BodyMarkdown); break; }
            case "bible": { var r = Decode<SyncBible>(record); canonical = r; Identity(r.Id); Title(r.Title); Text(r.BodyMarkdown); Text(r.Aliases); if (r.EntryType is not ("character" or "place" or "lore") || r.Aliases.Length > 4_000 || r.Title.Length > 240) throw new InvalidDataException("A cloud reference entry is invalid."); break; }
            case "revision": { var r = Decode<LocalChapterRevision>(record); canonical = r; Identity(r.Id); Title(r.Title); Text(r.BodyMarkdown); if (r.Revision < 0 || r.Source is not ("save" or "autosave" or "restore" or "external") || r.CreatedAt == default) throw new InvalidDataException("A cloud chapter revision is invalid."); break; }
            // A null content hash is tested as an empty string and so fails the 64-hex pattern.
            case "passage": { var r = Decode<LocalSavedPassage>(record); canonical = r; Identity(r.Id); Title(r.SourceChapterTitle); Text(r.BodyMarkdown); if (r.StartOffset < 0 || r.SourceRevision < 0 || r.BodyMarkdown.Length == 0 || r.CreatedAt == default || !Regex.IsMatch(r.SourceContentHash ?? "", @"\A[a-f0-9]{64}\z")) throw new InvalidDataException("A cloud Saved passage is invalid."); break; }
            // A turn still in the "running" state is rejected, so in-progress agent work is never
            // accepted from the cloud.
            case "conversation": { var r = Decode<LocalAgentTurn>(record); canonical = r; Identity(r.Id); LocalAgentRules.Validate(r); if (r.State == "running") throw new InvalidDataException("Executable agent work cannot be synced."); break; }
            // Assets carry their path rather than a Guid, so the key must be "asset/" plus that
            // path. Files under assets/ must be named by the ByteHash of their bytes.
            case "asset": { var r = Decode<SyncAsset>(record); canonical = r; ValidateAssetPath(r.Path); if (record.Key != "asset/" + r.Path || r.Bytes is null || r.Bytes.Length == 0 || r.Bytes.Length > MaximumPublishingFontBytes) throw new InvalidDataException("A cloud asset is invalid or too large."); if (r.Path.StartsWith("assets/", StringComparison.Ordinal) && Path.GetFileNameWithoutExtension(r.Path) != ByteHash(r.Bytes)) throw new InvalidDataException("A cloud asset does not match its immutable content hash."); break; }
            // Any kind not handled above is refused rather than skipped.
            default: throw new InvalidDataException("This cloud record format is unsupported. Update Belretor before syncing this library.");
        }
        // Exact string comparison means extra fields, different property order or different
        // whitespace all fail, even when decoding succeeded.
        if (JsonSerializer.Serialize(canonical, canonical.GetType()) != record.Payload) throw new InvalidDataException("This cloud payload is not in the supported canonical format.");
    }
    static void ValidateAssetPath(string? path)
    {
        // Only two path shapes pass: a hashed image under assets/, or one import source file under
        // a lowercase series Guid and book Guid. Anything containing "..", a backslash or
        // uppercase letters fails.
        if (path is null || !Regex.IsMatch(path, @"\A(?:assets/[a-f0-9]{64}\.(?:png|jpg)|series/[a-f0-9]{8}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{12}/books/[a-f0-9]{8}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{12}/import/source\.(?:docx|pdf|epub))\z"))
            throw new InvalidDataException("A cloud asset has an unsafe or unsupported path.");
    }
    /// <summary>
    /// Validates a full snapshot for the library identified by libraryId; all per-record checks run
    /// before any reference is followed.
    /// </summary>
    static void ValidateSyncGraph(IReadOnlyList<CloudSyncRecord> records, Guid libraryId)
    {
        // A complete library is a set of live records, so any tombstone rejects the whole
        // snapshot.
        foreach (var record in records) { ValidateSyncRecord(record); if (record.Deleted) throw new InvalidDataException("A complete cloud library must contain live records only."); }
        // Keys are compared ordinally, so keys that differ only in case count as distinct.
        if (records.Select(x => x.Key).Distinct(StringComparer.Ordinal).Count() != records.Count) throw new InvalidDataException("The cloud library contains duplicate identities.");
        var series = records.Where(x => x.Kind == "series").Select(Decode<SyncSeries>).ToDictionary(x => x.Id);
        var books = records.Where(x => x.Kind == "book").Select(Decode<SyncBook>).ToDictionary(x => x.Id);
        var chapters = records.Where(x => x.Kind == "chapter").Select(Decode<SyncChapter>).ToDictionary(x => x.Id);
        // Keys are used for existence lookups, such as cover assets; recordsByKey gives the
        // helpers the records themselves.
        var paths = records.Select(x => x.Key).ToHashSet(StringComparer.Ordinal);
        var recordsByKey = records.ToDictionary(r => r.Key, StringComparer.Ordinal);
        void Require(bool valid) { if (!valid) throw new InvalidDataException("The cloud library contains a missing or mismatched reference."); }
        ContinuityRecords.ValidateGraph(recordsByKey);
        // Chat threads must be scoped to the library being validated, not merely to some library.
        foreach (var conv in records.Where(r => r.Kind == "chat-thread")) if (Decode<LocalAgentConversation>(conv).Scope.LibraryId != libraryId) throw new InvalidDataException("The conversation belongs to another library.");
        // Covers are looked up under "asset/assets/" because the asset key prefix and the assets/
        // folder are both part of the key.
        foreach (var book in books.Values) Require(series.ContainsKey(book.SeriesId) && (book.CoverAsset is null || paths.Contains("asset/assets/" + book.CoverAsset)));
        foreach (var chapter in chapters.Values) Require(books.ContainsKey(chapter.BookId));
        foreach (var record in records)
        {
            if (record.Kind == "bible") Require(series.ContainsKey(Decode<SyncBible>(record).SeriesId));
            if (record.Kind == "revision") Require(chapters.ContainsKey(Decode<LocalChapterRevision>(record).ChapterId));
            // A passage must name a chapter that exists and belongs to the same book it claims.
            if (record.Kind == "passage") { var p = Decode<LocalSavedPassage>(record); Require(chapters.TryGetValue(p.SourceChapterId, out var c) && c.BookId == p.BookId && books.ContainsKey(p.BookId)); }
            if (record.Kind == "conversation") Require(ConversationRecords.ValidGraph(Decode<LocalAgentTurn>(record), libraryId, recordsByKey));
            // Guid.Parse cannot fail here because ValidateAssetPath already matched the path.
            // parts[1] is the series and parts[3] the book, and the book must belong to that
            // series.
            if (record.Kind == "asset") { var a = Decode<SyncAsset>(record); if (a.Path.StartsWith("series/", StringComparison.Ordinal)) { var parts = a.Path.Split('/'); var seriesId = Guid.Parse(parts[1]); var bookId = Guid.Parse(parts[3]); Require(books.TryGetValue(bookId, out var ownerBook) && ownerBook.SeriesId == seriesId); } }
        }
    }

    /// <summary>
    /// Reflects only runs marked in this process, so a row stored as running may have no entry
    /// here.
    /// </summary>
    internal bool IsActiveContinuityRun(string kind, Guid id) => activeContinuityRuns.Contains((kind, id));
    /// <summary>
    /// Any state other than "running" clears the entry.
    /// </summary>
    void MarkContinuityRun(string kind, Guid id, string state)
    {
        if (state == "running") activeContinuityRuns.Add((kind, id));
        else activeContinuityRuns.Remove((kind, id));
    }

    /// <summary>
    /// Each list throws through RequireReferenceSeries when the series is not in the library,
    /// before any records are read.
    /// </summary>
    public Task<IReadOnlyList<LocalReferenceSource>> ListReferenceSourcesAsync(Guid seriesId, CancellationToken cancellationToken = default) =>
        Within(() => { RequireReferenceSeries(seriesId); return ReadContinuityRecords<LocalReferenceSource>("reference-source", "series_id", seriesId); }, cancellationToken);
    public Task<IReadOnlyList<LocalTimelineEvent>> ListTimelineEventsAsync(Guid seriesId, CancellationToken cancellationToken = default) =>
        Within<IReadOnlyList<LocalTimelineEvent>>(() => { RequireReferenceSeries(seriesId); return ReadContinuityRecords<LocalTimelineEvent>("timeline-event", "series_id", seriesId).OrderBy(e => e.SortOrder).ThenBy(e => e.Id).ToArray(); }, cancellationToken);
    public Task<IReadOnlyList<LocalContinuityProposal>> ListContinuityProposalsAsync(Guid seriesId, CancellationToken cancellationToken = default) =>
        Within<IReadOnlyList<LocalContinuityProposal>>(() => { RequireReferenceSeries(seriesId); return ReadContinuityRecords<LocalContinuityProposal>("continuity-proposal", "series_id", seriesId).OrderBy(p => p.CreatedAt).ThenBy(p => p.Id).ToArray(); }, cancellationToken);
    /// <summary>
    /// A stored "running" run that this process is not tracking is reported as "interrupted"
    /// without changing the row. Results are newest first, with Id breaking ties.
    /// </summary>
    public Task<IReadOnlyList<LocalPulseRun>> ListPulseRunsAsync(Guid bookId, CancellationToken cancellationToken = default) =>
        Within<IReadOnlyList<LocalPulseRun>>(() => { if (db.ExecuteScalar<int>("SELECT count(*) FROM books WHERE id=@id", new { id = bookId.ToString() }) != 1) throw new InvalidDataException("That book is not in this library."); return ReadContinuityRecords<LocalPulseRun>("pulse-run", "book_id", bookId).Select(r => r.State == "running" && !IsActiveContinuityRun("pulse-run", r.Id) ? r with { State = "interrupted" } : r).OrderByDescending(r => r.CreatedAt).ThenBy(r => r.Id).ToArray(); }, cancellationToken);
    /// <summary>
    /// Validation and link checks run before the transaction opens, so a rejected source never
    /// starts a write.
    /// </summary>
    public Task<LocalReferenceSource> SaveReferenceSourceAsync(LocalReferenceSource source, CancellationToken cancellationToken = default) =>
        Within(() => { LocalContinuityRules.Validate(source); ValidateSourceLinks(source, true); using var transaction = db.BeginTransaction(); var result = StoreContinuity(source, transaction); transaction.Commit(); return result; }, cancellationToken);
    public Task<LocalTimelineEvent> SaveTimelineEventAsync(LocalTimelineEvent timelineEvent, CancellationToken cancellationToken = default) =>
        Within(() => { LocalContinuityRules.Validate(timelineEvent); ValidateEventLinks(timelineEvent); using var transaction = db.BeginTransaction(); var result = StoreContinuity(timelineEvent, transaction); transaction.Commit(); return result; }, cancellationToken);
    /// <summary>
    /// The caller's list must hold exactly the current events, each at its current revision, or
    /// nothing is moved. Only events whose position changed are stored; e.g. current A=0, B=1, C=2
    /// reordered to C, A, B rewrites all three, while an unchanged order writes nothing.
    /// </summary>
    public Task ReorderTimelineEventsAsync(Guid seriesId, IReadOnlyList<LocalTimelineEvent> orderedEvents, CancellationToken cancellationToken = default) =>
        Within(() => { RequireReferenceSeries(seriesId); var current = ReadContinuityRecords<LocalTimelineEvent>("timeline-event", "series_id", seriesId).ToDictionary(e => e.Id); if (orderedEvents is null || orderedEvents.Count != current.Count || orderedEvents.Any(e => e is null) || orderedEvents.Select(e => e.Id).Distinct().Count() != current.Count || orderedEvents.Any(e => e.SeriesId != seriesId || !current.TryGetValue(e.Id, out var c) || c.Revision != e.Revision)) throw new InvalidDataException("The timeline changed. Reopen it before rearranging; no events were moved."); using var transaction = db.BeginTransaction(); for (var i = 0; i < orderedEvents.Count; i++) { var item = current[orderedEvents[i].Id]; if (item.SortOrder != i) StoreContinuity(item with { SortOrder = i }, transaction); } transaction.Commit(); return true; }, cancellationToken);
}
