/*
 * Immutable records carry author task data in three shapes: one task, a list of tasks, or one task
 * paired with its proposals.
 */
using System;
using System.Collections.Generic;

namespace Belretor.Domain.Contracts;

public sealed record AuthorTaskDto(
    Guid Id,
    string Kind,
    string Status,
    string StatusLabel,
    string Title,
    string Summary,
    string Progress,
    string Href,
    int NoteCount,
    DateTimeOffset UpdatedAt,
    DateTimeOffset CreatedAt);

public sealed record AuthorTaskListDto(
    IReadOnlyList<AuthorTaskDto> Tasks);

/// <summary>
/// Nests the full task record instead of repeating its fields.
/// </summary>
public sealed record AuthorTaskDetailDto(
    AuthorTaskDto Task,
    IReadOnlyList<CharacterSweepProposalDto> Proposals);
