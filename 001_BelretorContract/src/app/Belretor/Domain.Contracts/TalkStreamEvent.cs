namespace Belretor.Domain.Contracts;

/// <summary>
/// One event from the Talk stream: its kind, streamed text, the saved Talk relation or a draft note
/// (character, character desk, cast, idea, timeline, plot or style), or an error code and message.
/// </summary>
public sealed record TalkStreamEvent(
    string Kind,
    string? Text = null,
    ChapterTalkDto? Talk = null,
    CharacterTalkDto? CharacterTalk = null,
    CharacterDeskTalkDto? CharacterDeskTalk = null,
    CharacterCastTalkDto? CharacterCastTalk = null,
    IdeaTalkDto? IdeaTalk = null,
    TimelineTalkDto? TimelineTalk = null,
    PlotTalkDto? PlotTalk = null,
    StyleTalkDto? StyleTalk = null,
    string? Code = null,
    string? Message = null);

public sealed record SendTalkRequest(
    string Question,
    string ChapterTitle,
    string ChapterBody,
    int? SelectionStart,
    int? SelectionEnd,
    string? SelectionExcerpt,
    Guid? TalkId = null);
