using System.Text.Json;
using System.Text.Json.Serialization;
using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// <summary>
/// A book's per-role type specifications, stored as JSON in <see cref="BookStyle.Elements"/>
/// keyed by <see cref="BookStyleRoles"/> value. An unset property inherits the book-level choice.
/// </summary>
public static class BookStyleElements
{
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The stored elements with a known role; empty for missing or unreadable JSON.</summary>
    public static IReadOnlyDictionary<string, BookStyleType> Parse(string? json)
    {
        var result = new Dictionary<string, BookStyleType>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(json)) return result;
        try
        {
            var stored = JsonSerializer.Deserialize<Dictionary<string, BookStyleType?>>(json, JsonOptions);
            foreach (var (role, type) in stored ?? [])
                if (BookStyleRoles.IsValid(role) && type is not null) result[role] = type;
        }
        catch (JsonException) { }
        return result;
    }

    /// <summary>The stored form: known roles that set anything, in role order.</summary>
    public static string Serialise(IReadOnlyDictionary<string, BookStyleType>? elements)
    {
        var kept = new Dictionary<string, BookStyleType>(StringComparer.Ordinal);
        foreach (var role in BookStyleRoles.All)
            if (elements is not null && elements.TryGetValue(role, out var type) && type is not null
                && JsonSerializer.Serialize(type, JsonOptions) != "{}")
                kept[role] = type;
        return JsonSerializer.Serialize(kept, JsonOptions);
    }

    /// <summary>The specification for one role; every property unset when the book sets none.</summary>
    public static BookStyleType Resolve(BookStyle style, string role) =>
        Parse(style.Elements).TryGetValue(role, out var type) ? type : new BookStyleType();

    /// <summary>The first problem with the elements, in words for the author, or null.</summary>
    public static string? Validate(IReadOnlyDictionary<string, BookStyleType> elements, IEnumerable<string>? extraFamilies = null)
    {
        foreach (var (role, type) in elements)
        {
            var name = BookStyleRoles.Label(role);
            if (type.Font is not null && !BookStyleFonts.IsAllowed(type.Font, extraFamilies))
                return $"{name}: choose a font from the list, a Google Font, or one you uploaded.";
            if (type.SizePt is not null && type.SizeEm is not null)
                return $"{name}: choose a point size or a relative size, not both.";
            if (type.SizePt is < 6m or > 36m) return $"{name}: size must be between 6 and 36 pt.";
            if (type.SizeEm is <= 0m or > 6m) return $"{name}: relative size must be above 0 and at most 6.";
            if (type.LineHeight < BookStyleRules.MinLineHeight || type.LineHeight > BookStyleRules.MaxLineHeight)
                return $"{name}: line height must be between {BookStyleRules.MinLineHeight} and {BookStyleRules.MaxLineHeight}.";
            if (type.Weight is { } weight && (weight is < 100 or > 900 || weight % 100 != 0))
                return $"{name}: weight must be 100 to 900 in steps of 100.";
            if (!BookStyleTransforms.IsValid(type.Transform)) return $"{name}: case must be none, uppercase or small caps.";
            if (!BookStyleTypeAlign.IsValid(type.Align)) return $"{name}: alignment must be left, center, right or justify.";
        }
        return null;
    }

    /// <summary>Every font family the style names: body, heading and each element's.</summary>
    public static IReadOnlyList<string> FamiliesUsed(BookStyle style) =>
        new[] { style.BodyFont, style.HeadingFont }
            .Concat(Parse(style.Elements).Values.Select(type => type.Font))
            .Where(family => !string.IsNullOrWhiteSpace(family))
            .Select(family => family!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>The families a pack must import from Google Fonts, by their catalogue names.</summary>
    public static IReadOnlyList<string> GoogleFamiliesUsed(BookStyle style) =>
        FamiliesUsed(style).Where(GoogleFontCatalog.Contains).Select(GoogleFontCatalog.Canonical).ToList();
}
