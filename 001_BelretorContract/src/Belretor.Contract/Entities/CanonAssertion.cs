using System;
using System.Collections.Generic;

namespace Belretor.Domain.Entities;

/// <summary>
/// One "what is true" statement, extracted from a single source text and stored with the text's hash. Triples
/// ("Felix, has wound, left arm, 3 months ago", etc.) are the whole point: they're the things the AI would
/// otherwise contradict by guesswork.
/// </summary>
public sealed record CanonAssertion
{
    public Guid? BookId { get; init; }
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public Guid SeriesId { get; init; }

    /// This triple's subject.
    public Guid SubjectEntityId { get; init; }
    public string SubjectName { get; init; } = "";
    public string Predicate { get; init; } = "";

    /// This triple's object: a codex entity when it can be matched, otherwise free text in <see cref="ScalarValue"/>.
    public Guid? ObjectEntityId { get; init; }
    public string ObjectName { get; init; }

    /// A status/count/relative/text value with no canonical entity to point at ("3 months ago", "intact").
    public string? ScalarValue { get; init; }
    public string TruthType { get; init; } = "";

    public string Status { get; init; } = "";
    public decimal Confidence { get; init; }

    /// Denormalised for provenance/scope in the UI.
    public Guid? ChapterId { get; init; }
    public int? SceneIndex { get; init; }

    /// Hash of the exact text body this triple was extracted from.
    public string SourceHash { get; init; } = "";

    /// The row this assertion came from.
    public Guid? AnalysisId { get; init; }

    /// The full sentence, for display/audit.
    public string Statement { get; init; }

    /// Story-global ("series") unless pinned to a narrower subject.
    public string Scope { get; init; } = "series";

    /// The user has explicitly marked this row's wording as their own work.
    public bool AuthorEdited { get; init; }

    /// The user has explicitly said this row is wrong.
    public bool AuthorRejected { get; init; }

    /// The codex entity this belief/suspicion was recorded against, null for everything else.
    public Guid? BelieverEntityId { get; init; }

    /// Display name for <see cref="BelieverEntityId"/>. Empty otherwise.
    public string BelieverName { get; init; } = "";

    /// Whether the audience already knows this fact. Defaults to <c>true</c>.
    public bool ReaderKnows { get; init; } = true;

    /// Whether the triple itself is a reveal.
    public bool Reveal { get; init; }

    /// A position in the story's own play-order; a sort option, not an identity.
    public int NarrativeOrder { get; init; }

    /// When the story's own clock says this triple is in force. Empty if it isn't known.
    public string StoryWhen { get; init; } = "";

    /// Sort hints for the chapter and book, denormalised so sorting needs no join.
    public int ChapterSort { get; init; }
    public int BookSort { get; init; }

    /// Display titles for the two rows above, denormalised for the same reason <see cref="SubjectName"/>/
    /// <see cref="ObjectName"/> are.
    public string ChapterTitle { get; init; } = "";
    public string BookTitle { get; init; } = "";

    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }

    /// The evidence behind this statement; empty unless loaded.
    public IReadOnlyList<CanonEvidence> Evidence { get; init; } = Array.Empty<CanonEvidence>();
}
