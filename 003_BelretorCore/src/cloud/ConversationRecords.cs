/*
 * Checks the cloud sync graph around agent conversation turns. Every dependency key of a turn,
 * built as a "kind/guid" string, must be present among the live records. The scope ids read from
 * book, chapter, thread and report-run payloads must match the turn's own scope. A deleted chat
 * thread is rejected while any live conversation record still maps to it, either through an
 * explicit conversation id or through the LegacyId for its library and book.
 */
using System.Text.Json;
using Belretor.Core.Library;

namespace Belretor.Core.Cloud;

public static class ConversationRecords
{
    /// <summary>
    /// The series key always comes first, and book, chapter and thread keys follow only when they
    /// are set, so a series-scoped turn with no conversation yields one key.
    /// </summary>
    public static IEnumerable<string> Dependencies(LocalAgentTurn turn)
    {
        var s = turn.EffectiveScope;
        yield return "series/" + s.SeriesId;
        if (s.BookId is { } b) yield return "book/" + b;
        if (s.ChapterId is { } c) yield return "chapter/" + c;
        if (turn.ConversationId is { } t) yield return "chat-thread/" + t;
    }

    /// <summary>
    /// An explicit conversation id wins; otherwise a book-scoped turn maps to its legacy thread,
    /// and a turn without a book has no thread.
    /// </summary>
    public static Guid? ThreadId(LocalAgentTurn turn)
        => turn.ConversationId is { } id ? id
            : turn.EffectiveScope.BookId is { } b ? LocalAgentConversation.LegacyId(turn.EffectiveScope.LibraryId, b) : null;

    public static void ValidateThreadTombstones(IEnumerable<CloudSyncRecord> records)
    {
        var all = records.ToArray();
        // Deleted thread keys are matched ordinally, so a key must equal the built "chat-thread/"
        // string exactly, including letter case.
        var dead = all.Where(r => r.Kind == "chat-thread" && r.Deleted).Select(r => r.Key)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var turn in all.Where(r => r.Kind == "conversation" && !r.Deleted))
        {
            var id = ThreadId(JsonSerializer.Deserialize<LocalAgentTurn>(turn.Payload)!);
            if (id is not null && dead.Contains("chat-thread/" + id))
                throw new InvalidDataException(
                    "A conversation archive cannot be removed while it still has retained turns.");
        }
    }

    /// <summary>
    /// Parses the payload and throws if the property is missing or is not a GUID.
    /// </summary>
    static Guid Field(CloudSyncRecord record, string field)
    {
        using var document = JsonDocument.Parse(record.Payload);
        return document.RootElement.GetProperty(field).GetGuid();
    }

    public static bool ValidGraph(LocalAgentTurn turn, Guid libraryId,
        IReadOnlyDictionary<string, CloudSyncRecord> live)
    {
        var s = turn.EffectiveScope;
        // Checking every dependency key first ensures that the live indexer lookups below find
        // their keys.
        if (s.LibraryId != libraryId || Dependencies(turn).Any(k => !live.ContainsKey(k))) return false;
        if (s.BookId is { } bookId && Field(live["book/" + bookId], "SeriesId") != s.SeriesId) return false;
        if (s.ChapterId is { } chapterId)
        {
            var actual = Field(live["chapter/" + chapterId], "BookId");
            var bookFromChapter = actual;
            var expectedBook = s.BookId;
            if (expectedBook is null || bookFromChapter != expectedBook.Value) return false;
        }
        if (turn.ConversationId is { } threadId)
        {
            var thread = JsonSerializer.Deserialize<LocalAgentConversation>(live["chat-thread/" + threadId].Payload)!;
            var bookFromThread = thread.Scope.BookId;
            var expectedBook = s.BookId;
            if (thread.Scope.LibraryId != libraryId || thread.Scope.SeriesId != s.SeriesId ||
                (bookFromThread is { } threadBook && (expectedBook is null || threadBook != expectedBook.Value))) return false;
        }
        foreach (var link in turn.ReportLinks ?? [])
        {
            var prefix = link.Kind == "review" ? "book-analysis-run/" : "pulse-run/";
            var runId = link.RunId;
            // Report links with no run id, or whose run is not live, are skipped instead of
            // failing the graph.
            if (runId is null || !live.TryGetValue(prefix + runId, out var run)) continue;
            var bookFromRun = Field(run, "BookId");
            var expectedBook = s.BookId;
            if (expectedBook is null || bookFromRun != expectedBook.Value || Field(run, "SeriesId") != s.SeriesId) return false;
        }
        return true;
    }
}
