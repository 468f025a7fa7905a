namespace Belretor.Domain;

/// <summary>
/// One embeddable, searchable item in the canon memory: an asserted fact, its supporting
/// passage, or its surrounding scene — unified so one retrieval pass recalls them together.
/// <see cref="Kind"/> names what this row carries; the assertion fields are empty for passage/scene rows.
/// </summary>
public sealed record CanonMemoryItem
{
    public Guid Id { get; init; }
    public string Kind { get; init; } = "assertion"; // "assertion" | "passage" | "scene"

    // What an assertion asserts — null/empty for passage and scene rows.
    public Guid? AssertionId { get; init; }
    public Guid? ChapterId { get; init; }
    public string ChapterTitle { get; init; } = "";
    public int? SceneIndex { get; init; }
    public int NarrativeOrder { get; init; }
    public int ChapterSort { get; init; }
    /// <summary>The sentence embedded and keyword-scored — an assertion's statement or a passage/scene's prose.</summary>
    public string Text { get; init; } = "";
    /// <summary>The passage to surface for this row. For an assertion row it is the supporting passage, or the sentence when there is none.</summary>
    public string Evidence { get; init; } = "";

    public Guid? SubjectEntityId { get; init; }
    public string SubjectName { get; init; } = "";
    public string Predicate { get; init; } = "";      // lowercase — "injured", "located_in"
    public Guid? ObjectEntityId { get; init; }
    public string ObjectName { get; init; } = "";     // entity name, or "" if the object is a value
    public string Value { get; init; } = "";          // "" if the object is an entity

    public string TruthType { get; init; } = "world"; // "world" | "belief" | "summary"
    public string Status { get; init; } = "observed"; // "observed" | "planned" | "retconned" | "inferred"
    public Guid? BelieverEntityId { get; init; }      // epistemic holder — POV character or faction
    public string BelieverName { get; init; } = "";
    public bool ReaderKnows { get; init; } = true;
    public bool Reveal { get; init; } = false;

    /// <summary>Embedding of <see cref="Text"/> together with <see cref="Evidence"/>.</summary>
    public float[] Vector { get; init; } = [];
    /// <summary>Vector of <see cref="Evidence"/> — lets a question match the backing prose, not only the paraphrase.</summary>
    public float[] PassageVector { get; init; } = [];
    /// <summary>Vector of the surrounding scene, when it differs from the evidence passage; empty otherwise.</summary>
    public float[] SceneVector { get; init; } = [];

    /// <summary>The sentence shown for this item, rendered from <see cref="Text"/> and the assertion fields.</summary>
    public string Statement => CanonFactDisplay.Sentence(Text, SubjectName, Predicate.Replace('_', ' '), ObjectName, Value);

    /// <summary>The id of the underlying fact — the assertion when there is one, otherwise the item itself.</summary>
    public Guid FactId => AssertionId ?? Id;

    public static CanonMemoryItem FromAssertion(
        Guid id, string subjectName, string predicate, string objectName, string value,
        string truthType, string status, string evidence, int narrativeOrder,
        Guid? subjectId = null, Guid? objectId = null, Guid? believerId = null, string? believerName = null,
        bool readerKnows = true, bool reveal = false, Guid? chapterId = null, string? chapterTitle = null,
        int? sceneIndex = null, string? statement = null, string kind = "assertion")
    {
        var sentence = CanonFactDisplay.Sentence(statement, subjectName, predicate.Replace('_', ' '), objectName, value);
        var passage = string.IsNullOrWhiteSpace(evidence) ? sentence : evidence;
        return new CanonMemoryItem
        {
            Id = id,
            Kind = kind,
            AssertionId = kind == "assertion" ? id : null,
            ChapterId = chapterId,
            ChapterTitle = chapterTitle ?? "",
            SceneIndex = sceneIndex,
            NarrativeOrder = narrativeOrder,
            Text = sentence,
            Evidence = passage,
            SubjectEntityId = subjectId,
            SubjectName = subjectName,
            Predicate = predicate,
            ObjectEntityId = objectId,
            ObjectName = objectName ?? "",
            Value = value ?? "",
            TruthType = truthType,
            Status = status,
            BelieverEntityId = believerId,
            BelieverName = believerName ?? "",
            ReaderKnows = readerKnows,
            Reveal = reveal,
            Vector = CanonEmbedding.Encode($"{sentence} {passage}")
        };
    }
}

public sealed record CanonHit(CanonMemoryItem Item, float Structured, float Keyword, float Vector, float Score);
