using System.Text.Json;

namespace Belretor.Domain;

/// <summary>The extraction contract and its hostile-input parse, apart from the gateway. The model returns
/// entities and facts as JSON, and one malformed payload must reject the whole read rather than half-commit,
/// so the client falls back to the deterministic read.</summary>
public static class CanonExtract
{
    /// <summary>The exact shape the edge must return. The model fills values, never names fields, and returns
    /// null rather than guessing a value the scene does not state.</summary>
    public const string JsonShape = """
        {"entities":[{"name":"Anna","type":"character|location|organisation|object|event|custom","aliases":["Ann"]}],"facts":[{"subject":"Anna","predicate":"believes","object":"Mark","value":"dead","inferred":false,"evidence":"exact passage from the scene"}]}
        """;

    /// <summary>Validates a model's extraction into an applicable payload. Rejects free-text, fenced blocks
    /// are tolerated, but a root that is not the JSON object is not, and neither is a fact without an exact
    /// passage of the scene to stand on — a claim with no evidence is exactly what this workshop forbids.</summary>
    public static CanonExtractOutcome Parse(string content, string sceneBody)
    {
        if (string.IsNullOrWhiteSpace(content))
            return CanonExtractOutcome.Reject("Empty extraction.");

        var json = StripFence(content.Trim());
        JsonDocument document;
        try { document = JsonDocument.Parse(json); }
        catch (JsonException) { return CanonExtractOutcome.Reject("Extraction was not JSON."); }

        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return CanonExtractOutcome.Reject("Extraction root must be an object.");

            if (!document.RootElement.TryGetProperty("entities", out var entities) || entities.ValueKind != JsonValueKind.Array)
                return CanonExtractOutcome.Reject("Extraction is missing an entities array.");
            if (!document.RootElement.TryGetProperty("facts", out var facts) || facts.ValueKind != JsonValueKind.Array)
                return CanonExtractOutcome.Reject("Extraction is missing a facts array.");

            var readEntities = new List<CanonExtractedEntity>();
            foreach (var item in entities.EnumerateArray())
            {
                if (readEntities.Count >= 24) break;
                if (item.ValueKind != JsonValueKind.Object)
                    return CanonExtractOutcome.Reject("Each entity must be an object.");
                if (!TryReadEntity(item, out var entity, out var error))
                    return CanonExtractOutcome.Reject(error!);
                readEntities.Add(entity!);
            }

            var readFacts = new List<CanonExtractedFact>();
            foreach (var item in facts.EnumerateArray())
            {
                if (readFacts.Count >= 24) break;
                if (item.ValueKind != JsonValueKind.Object)
                    return CanonExtractOutcome.Reject("Each fact must be an object.");
                if (!TryReadFact(item, sceneBody, out var fact, out var error))
                    return CanonExtractOutcome.Reject(error!);
                if (!readFacts.Any(existing => CanonFactIdentity.Same(existing, fact!)))
                    readFacts.Add(fact!);
            }

            return CanonExtractOutcome.Valid(new CanonExtractPayload(readEntities, readFacts));
        }
    }

    /// <summary>Proves a model's quoted passage is actually in the scene. The caller must do this before
    /// storing any evidence: an exact quote the server cannot find is a hallucination, and storing it anyway
    /// is how an unresolved reading becomes an apparent fact.</summary>
    public static bool TryLocateEvidence(string sceneBody, string evidence, out int start, out int end)
    {
        start = -1;
        end = -1;
        if (string.IsNullOrWhiteSpace(sceneBody) || string.IsNullOrWhiteSpace(evidence)) return false;
        // The edge asks for exact passages, so the trimmed quote is matched as it stands, with case folded only
        // as a second try: a quote that needs more than that to be found is a passage the scene does not contain.
        var quote = evidence.Trim();
        var index = sceneBody.IndexOf(quote, StringComparison.Ordinal);
        if (index < 0) index = sceneBody.IndexOf(quote, StringComparison.OrdinalIgnoreCase);
        if (index < 0) return false;
        start = index;
        end = index + quote.Length;
        return true;
    }

    private static bool TryReadEntity(JsonElement item, out CanonExtractedEntity? entity, out string? error)
    {
        entity = null;
        error = null;

        var name = ReadString(item, "name");
        var type = ReadString(item, "type");
        var nameError = TitleRules.Validate(name);
        if (nameError is not null)
        {
            error = $"Entity name: {nameError}";
            return false;
        }
        if (!CanonEntityTypes.IsValid(type))
        {
            error = "Entity type must be character, location, organisation, object, event, or custom.";
            return false;
        }

        var aliases = new List<string>();
        if (item.TryGetProperty("aliases", out var aliasesElement))
        {
            if (aliasesElement.ValueKind != JsonValueKind.Array)
            {
                error = "Entity aliases must be an array.";
                return false;
            }
            foreach (var alias in aliasesElement.EnumerateArray())
            {
                if (alias.ValueKind != JsonValueKind.String)
                {
                    error = "Each alias must be a string.";
                    return false;
                }
                var trimmedAlias = alias.GetString()?.Trim() ?? "";
                if (trimmedAlias.Length == 0) continue;
                if (TitleRules.Validate(trimmedAlias) is not null)
                {
                    error = "Alias is not a usable name.";
                    return false;
                }
                if (!aliases.Contains(trimmedAlias, StringComparer.OrdinalIgnoreCase))
                    aliases.Add(TitleRules.Normalise(trimmedAlias));
            }
        }

        entity = new CanonExtractedEntity(TitleRules.Normalise(name!), type!, aliases);
        return true;
    }

    private static bool TryReadFact(JsonElement item, string sceneBody, out CanonExtractedFact? fact, out string? error)
    {
        fact = null;
        error = null;

        var subject = ReadString(item, "subject");
        var predicate = ReadString(item, "predicate");
        var evidence = ReadString(item, "evidence");

        var subjectError = TitleRules.Validate(subject);
        if (subjectError is not null) { error = $"Fact subject: {subjectError}"; return false; }
        if (string.IsNullOrWhiteSpace(predicate) || predicate!.Trim().Length > 80)
        {
            error = "Fact predicate is missing or too long.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(evidence) || evidence!.Trim().Length > 800)
        {
            error = "Fact evidence is missing or too long.";
            return false;
        }
        if (!item.TryGetProperty("inferred", out var inferredElement)
            || inferredElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            error = "Each fact must set inferred to true or false.";
            return false;
        }
        if (!TryLocateEvidence(sceneBody, evidence!, out _, out _))
        {
            error = "Fact evidence must be an exact passage from the scene.";
            return false;
        }

        var object_ = OptionalName(item, "object", out var objectError);
        if (objectError is not null) { error = objectError; return false; }
        var value = OptionalText(item, "value", 200, out var valueError);
        if (valueError is not null) { error = valueError; return false; }
        if (item.TryGetProperty("status", out var status)
            && status.ValueKind == JsonValueKind.String && status.GetString() == "confirmed")
        {
            error = "Extraction must not confirm a fact.";
            return false;
        }

        fact = new CanonExtractedFact(
            TitleRules.Normalise(subject!),
            predicate!.Trim(),
            object_,
            value,
            inferredElement.GetBoolean(),
            evidence!.Trim());
        return true;
    }

    private static string? OptionalName(JsonElement item, string name, out string? error)
    {
        error = null;
        if (!item.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null) return null;
        if (element.ValueKind != JsonValueKind.String) { error = $"Fact {name} must be a string or null."; return null; }
        var text = element.GetString()?.Trim() ?? "";
        if (text.Length == 0) return null;
        if (TitleRules.Validate(text) is not null) { error = $"Fact {name} is not a usable name."; return null; }
        return TitleRules.Normalise(text);
    }

    private static string? OptionalText(JsonElement item, string name, int max, out string? error)
    {
        error = null;
        if (!item.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null) return null;
        if (element.ValueKind != JsonValueKind.String) { error = $"Fact {name} must be a string or null."; return null; }
        var text = element.GetString()?.Trim() ?? "";
        if (text.Length == 0) return null;
        if (text.Length > max) { error = $"Fact {name} is too long."; return null; }
        return text;
    }

    private static string? ReadString(JsonElement item, string name)
        => item.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;

    private static string StripFence(string content)
    {
        if (!content.StartsWith("```", StringComparison.Ordinal)) return content;
        var firstNewline = content.IndexOf('\n');
        if (firstNewline < 0) return content;
        var close = content.LastIndexOf("```", StringComparison.Ordinal);
        return close > firstNewline ? content[(firstNewline + 1)..close].Trim() : content;
    }
}
