/*
 * Immutable sealed records carrying request and result data for character conversation, saving a
 * message by its id, and sweep proposals; being records, they compare by value.
 */
namespace Belretor.Domain.Contracts;

public sealed record SendCharacterConverseRequest(string Question, string LineToSay);

public sealed record SaveCharacterConverseNoteRequest(Guid MessageId);

/// <summary>
/// Id through Reason are required; every later field defaults to null when omitted.
/// </summary>
public sealed record CharacterSweepProposalDto(Guid Id, Guid RunId, Guid EntryId, string Title, string Status,
    string Reason, string? Role = null, string? Aliases = null, string? VoiceNotes = null, string? Body = null,
    string? BodyAppend = null, string? Gender = null, string? Age = null, string? Origin = null, string? Lives = null,
    string? Appearance = null, string? Background = null, string? Personality = null, string? Skills = null,
    string? Flaws = null);

/// <summary>
/// All three parameters are optional, so a request can be created with no arguments.
/// </summary>
public sealed record StartCharacterSweepRequest(string? Instruction = null, IReadOnlyList<string>? Titles = null,
    Guid? TalkId = null);
