using Belretor.Domain.Contracts;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Belretor.Domain;

/// <summary>
/// Turns the model's loose JSON into a typed proposal. The model is asked for exact keys, but a real model also wraps the
/// reply in a fence, adds a sentence either side, spells a key differently, or sends a number where the page expects a
/// string. Rather than accept any of that, the reply is parsed defensively: a value that is not present is left out,
/// a value that is present but not what the page expects is treated as absent, and a reply that says nothing readable
/// gets a sentence back instead of a crash. The parser never throws.
/// </summary>
public static class BlogAssistParser
{
    /// <summary>What an owner reads when the model returns nothing a proposal can be made from.</summary>
    public const string Unreadable = "I could not read that answer. Ask again in one sentence.";

    /// <summary>The reply, whatever shape the model produced it in.</summary>
    public static BlogAssistReply Parse(string? raw)
    {
        string? json = ExtractObject(raw);
        if (json is null)
        {
            return new BlogAssistReply { Reply = Unreadable };
        }

        JsonDocument document;
        try
        {
            // Text bounded by braces can still be invalid JSON, so a parse failure is an expected
            // outcome.
            document = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return new BlogAssistReply { Reply = Unreadable };
        }

        using (document)
        {
            return document.RootElement.ValueKind is JsonValueKind.Object
                ? From(document.RootElement)
                : new BlogAssistReply { Reply = Unreadable };
        }
    }

    private static BlogAssistReply From(JsonElement root)
    {
        string? title = Clip(Text(root, "title"), BlogRules.TitleMaxLength);
        string? slug = BlogRules.NormaliseSlug(Text(root, "slug"));
        string? description = Clip(Text(root, "description"), BlogRules.DescriptionMaxLength);
        string? body = Clip(Text(root, "body"), BlogRules.BodyMaxLength);
        // The insert shares the body's limit.
        string? insert = Clip(Text(root, "insert"), BlogRules.BodyMaxLength);
        IReadOnlyList<string>? tags = Tags(root);
        BlogHeroProposal? hero = Hero(root);

        // The model's own reply always wins. The stock sentence is used only when at least one
        // field survived parsing, so an object with no usable fields still reads as unreadable.
        string reply = Text(root, "reply") is { } said
            ? said.Trim()
            : title is not null || slug is not null || description is not null || tags is not null || body is not null || insert is not null || hero is not null
                ? "Here is a proposal. Nothing is saved until you use it."
                : Unreadable;

        return new BlogAssistReply
        {
            Reply = reply,
            Title = title,
            Slug = slug,
            Description = description,
            Tags = tags,
            Body = body,
            Insert = insert,
            Hero = hero,
        };
    }

    /// <summary>Tags may come back as an array or as one comma separated line. Any single bad tag drops the whole list.</summary>
    private static IReadOnlyList<string>? Tags(JsonElement root)
    {
        if (!TryGet(root, "tags", out JsonElement found))
        {
            return null;
        }

        var names = new List<string>();
        if (found.ValueKind is JsonValueKind.Array)
        {
            foreach (JsonElement item in found.EnumerateArray())
            {
                // Non-string items are skipped here rather than failing the list.
                if (item.ValueKind is JsonValueKind.String && item.GetString() is { } name)
                {
                    names.Add(name);
                }
            }
        }
        else if (found.ValueKind is JsonValueKind.String && found.GetString() is { } line)
        {
            names.AddRange(line.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
        else
        {
            return null;
        }

        // Here a null result is taken as the names passing. Any other result discards the whole
        // list.
        return BlogRules.TryNormaliseTags(names, out IReadOnlyList<string> tags) is null ? tags : null;
    }

    /// <summary>A proposal may come as an object or, from a model that flattens it, as a single prompt sentence.</summary>
    private static BlogHeroProposal? Hero(JsonElement root)
    {
        if (!TryGet(root, "hero", out JsonElement found))
        {
            return null;
        }

        string? prompt;
        string? alt;
        if (found.ValueKind is JsonValueKind.String)
        {
            prompt = found.GetString();
            alt = null;
        }
        else if (found.ValueKind is JsonValueKind.Object)
        {
            prompt = Text(found, "prompt");
            alt = Text(found, "alt");
        }
        else
        {
            return null;
        }

        prompt = Clip(prompt, PromptLimits.ImaginePromptMaxChars);
        if (prompt is null)
        {
            return null;
        }

        // Without its own alt, the prompt doubles as alt text, but only if it fits AltMaxLength. A
        // long prompt with no alt drops the whole hero.
        alt = Clip(alt, BlogRules.AltMaxLength) ?? Clip(prompt, BlogRules.AltMaxLength);
        return alt is null ? null : new BlogHeroProposal(prompt, alt);
    }

    /// <summary>A value, however the model capitalised the key.</summary>
    private static string? Text(JsonElement root, string name)
    {
        if (!TryGet(root, name, out JsonElement found) || found.ValueKind is not JsonValueKind.String)
        {
            return null;
        }

        string? value = found.GetString();
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>A value clipped to its limit, or nothing over it, so the saved reply and the reply the writer reads agree.</summary>
    private static string? Clip(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        string trimmed = value.Trim();
        // A value over its limit becomes null rather than being truncated, so an oversized field
        // is treated the same as a missing one.
        return trimmed.Length <= max ? trimmed : null;
    }

    /// <summary>A member the exact name missed, read by whoever answered that way.</summary>
    private static bool TryGet(JsonElement root, string name, out JsonElement node)
    {
        if (root.TryGetProperty(name, out node))
        {
            return true;
        }

        foreach (JsonProperty property in root.EnumerateObject())
        {
            // The first case-insensitive match in document order wins if the model sent the key
            // twice in different cases.
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                node = property.Value;
                return true;
            }
        }

        node = default;
        return false;
    }

    /// <summary>Removes any fence the model wrapped the object in and the words either side of it.</summary>
    private static string? ExtractObject(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        string text = raw.Trim();
        if (text.StartsWith("```", StringComparison.Ordinal))
        {
            // The opening fence line is dropped whole, including any language word after the
            // backticks. With no newline or no closing fence, the text is left as it is.
            int keep = text.IndexOf('\n');
            int end = text.LastIndexOf("```", StringComparison.Ordinal);
            if (keep >= 0 && end > keep)
            {
                text = text[(keep + 1)..end].Trim();
            }
        }

        // Everything from the first '{' to the last '}' is kept, so prose either side is dropped.
        // Without such a pair, the reply is unreadable.
        int open = text.IndexOf('{');
        int close = text.LastIndexOf('}');
        return open < 0 || close <= open ? null : text[open..(close + 1)];
    }
}
