using System;
using System.Collections.Generic;

namespace Belretor.Domain;

/// <summary>One structured Character Cast tool action.</summary>
public sealed record CharacterCastAction(
    string Tool,
    string Status = "pending",
    Guid? KeeperId = null,
    string? KeeperTitle = null,
    IReadOnlyList<Guid>? SourceIds = null,
    IReadOnlyList<string>? SourceTitles = null,
    Guid? EntryId = null,
    string? Title = null,
    string? Role = null,
    string? Aliases = null,
    string? VoiceNotes = null,
    string? Body = null,
    string? BodyAppend = null,
    string? Gender = null,
    string? Age = null,
    string? Origin = null,
    string? Lives = null,
    string? Appearance = null,
    string? Background = null,
    string? Personality = null,
    string? Skills = null,
    string? Flaws = null,
    string? Summary = null,
    string? Instruction = null,
    IReadOnlyList<string>? Titles = null,
    Guid? TaskId = null);
