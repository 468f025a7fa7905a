using System;

namespace Belretor.Domain.Contracts;

/// <summary>Reader typed a comment on a chapter.</summary>
public sealed record CreateArcFeedbackRequest(
    Guid? ChapterId,
    string Quote,
    string Comment,
    string SuggestedLine,
    string Kind = "note",
    string? WhatWorked = null,
    string? WhatDidnt = null,
    string? CharactersNote = null,
    string? PacingNote = null,
    string? Recommend = null);

/// <summary>Author applies a feedback item, identified by its id.</summary>
public sealed record ApplyArcFeedbackRequest(Guid FeedbackId);
