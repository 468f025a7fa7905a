using System;
using System.Collections.Generic;

namespace Belretor.Domain.Contracts;

/// One message of a human ↔ Grok chat about a Bible character. Role is
/// "human" or "assistant"; Body is the message text; LineExcerpt holds the
/// referenced line text.
public sealed record CharacterTalkMessageDto(
    Guid Id,
    string Role,
    string Body,
    string LineExcerpt,
    DateTimeOffset CreatedAt);

/// The chat history of one Bible entry. GrokConfigured tells whether the
/// server holds a usable xai key.
public sealed record CharacterTalkDto(
    Guid BibleEntryId,
    bool GrokConfigured,
    IReadOnlyList<CharacterTalkMessageDto> Messages);

/// One message in a character's desk chat (Belretor Desk). Role is "human" or
/// "assistant"; body is plain text shown in the chat pane.
public sealed record CharacterDeskTalkMessageDto(
    Guid Id,
    string Role,
    string Body,
    DateTimeOffset CreatedAt,
    IReadOnlyList<CharacterDeskAction>? CharacterActions = null);

/// The Belretor Desk talk pane for one Bible entry: its messages, the chat's
/// id and title, and optionally the entry itself.
public sealed record CharacterDeskTalkDto(
    Guid BibleEntryId,
    bool GrokConfigured,
    IReadOnlyList<CharacterDeskTalkMessageDto> Messages,
    Guid Id = default,
    string Title = "New chat",
    BibleEntryDto? Entry = null);
