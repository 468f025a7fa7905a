/*
 * Serializable records for a chapter passage picked by start and length, proposals for reference
 * entries that may target an existing entry at an expected revision, and replacement proposals for
 * manuscript text.
 */
using System.Text.Json.Serialization;

namespace Belretor.Core.Library;

public sealed record LocalPassageContext(Guid LibraryId, Guid SeriesId, Guid BookId, Guid ChapterId, string ChapterTitle, string Body, int Start, int Length)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool WholeChapter { get; init; }

    /// <summary>
    /// Substring throws if Start and Length run past Body, so call Validate first.
    /// </summary>
    public string Passage => WholeChapter ? Body : Body.Substring(Start, Length);
    public void Validate()
    {
        // Start > Body.Length - Length rejects overruns without overflowing the sum: with a
        // 10-character body, Start 8 and Length 3 fail because 8 > 7.
        if (LibraryId == Guid.Empty || SeriesId == Guid.Empty || BookId == Guid.Empty || ChapterId == Guid.Empty || string.IsNullOrWhiteSpace(ChapterTitle) || Body is null || Start < 0 || Length < 0 || Length > 120000 || Start > Body.Length - Length || (WholeChapter ? Start != 0 || Length != Body.Length : Length == 0 || string.IsNullOrWhiteSpace(Passage)))
            throw new InvalidDataException("Select a non-empty passage in the manuscript first.");
    }
}

public sealed record LocalReferenceProposal(
    Guid Id,
    string EntryType,
    string Title,
    string BodyMarkdown,
    string Aliases,
    string Quote,
    Guid? TargetId = null,
    long ExpectedRevision = 0,
    string State = "pending",
    Guid? AcceptedEntryId = null)
{
    /// <summary>
    /// A null snapshot is left out of the JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LocalBibleEntry? TargetSnapshot { get; init; }
}

public sealed record LocalReferenceEdit(string Title, string BodyMarkdown, string Aliases);

public sealed record LocalManuscriptProposal(Guid Id, string Replacement, string State = "pending")
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Append { get; init; }
}
