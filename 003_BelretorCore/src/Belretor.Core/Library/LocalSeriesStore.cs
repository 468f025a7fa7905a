/*
 * Declares immutable record types for local series data: bible entries and their drafts, agent
 * reference summaries, and offset-paged lists of references and continuity proposals.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belretor.Core.Library;

public sealed record LocalBibleEntry(
    Guid Id,
    Guid SeriesId,
    string EntryType,
    string Title,
    string BodyMarkdown,
    string Aliases,
    long Revision);

/// <summary>
/// Mirrors an entry, but its Id may be null and it carries an ExpectedRevision that is 0 when a
/// caller omits it.
/// </summary>
public sealed record LocalBibleDraft(
    Guid? Id,
    Guid SeriesId,
    string EntryType,
    string Title,
    string BodyMarkdown,
    string Aliases,
    long ExpectedRevision = 0);

public sealed record LocalAgentReferenceSummary(
    Guid TurnId,
    Guid SeriesId,
    Guid BookId,
    Guid ChapterId,
    string ChapterTitle,
    DateTimeOffset CreatedAt,
    LocalReferenceProposal Proposal);

public sealed record LocalAgentReferencePage(
    IReadOnlyList<LocalAgentReferenceSummary> Items,
    int? NextOffset);

public sealed record LocalContinuityProposalPage(
    IReadOnlyList<LocalContinuityProposal> Items,
    int? NextOffset);
