/*
 * Defines the JSON-serialized records for one local agent turn: its passage context, action,
 * optional question, state, reply and reference proposals, plus optional extras such as chapter
 * edits and report links. Each optional extra is left out of the JSON when null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belretor.Core.Library;

public sealed record LocalAgentTurn(
    Guid Id, LocalPassageContext Context, string Action, string? Question,
    string State, string? Reply, IReadOnlyList<LocalReferenceProposal> Proposals, DateTimeOffset CreatedAt)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Guid? ConversationId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public LocalAgentScope? Scope { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? InputFingerprint { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public LocalAgentContextAttachment? AttachedContext { get; init; }
    /// <summary>
    /// Computed and not serialized: uses the stored Scope when present, otherwise derives one from
    /// Context, and throws InvalidDataException when both are null.
    /// </summary>
    [JsonIgnore] public LocalAgentScope EffectiveScope => Scope ?? LocalAgentScope.From(Context ?? throw new InvalidDataException("The conversation is missing its scope."));
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public LocalManuscriptProposal? ManuscriptProposal { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<LocalChapterEditProposal>? ChapterEdits { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<LocalAgentReportLink>? ReportLinks { get; init; }
}

/// <summary>
/// A proposed text replacement within one chapter; when no State is passed it starts as "pending".
/// </summary>
public sealed record LocalChapterEditProposal(
    Guid Id, Guid ChapterId, string ChapterTitle, string Original, string Replacement,
    string State = "pending");

public sealed record LocalAgentReportLink(string Kind, Guid BookId, Guid? RunId);

public sealed record LocalAgentContextAttachment(string Kind, Guid Id, string Title, string Excerpt, string Fingerprint);
