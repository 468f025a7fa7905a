/*
 * Reads a publication's CSS back into a BookStyle by flattening the stylesheet into rules,
 * collecting its custom properties, and then folding the declarations of fixed selector lists into
 * the body settings and into per-role element types. Values found in the CSS overwrite what the
 * incoming style held, and anything not found keeps its old value. Declarations merge in rising
 * specificity and then in document order, so a more specific or later rule wins. As a last step,
 * each role whose family matches an embedded font file is moved to the nearest available face when
 * no exact weight and italic match exists, and a warning is recorded for it.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// <summary>
/// Carries the updated style together with one human-readable warning for each role whose weight or
/// italic was changed to fit an embedded face.
/// </summary>
public sealed record RecoveredPublicationStyle(
    BookStyle Style,
    IReadOnlyList<string> Warnings);

public static class PublicationStyleRecovery
{
    public static string WithoutFontFaces(string css)
    {
        ArgumentNullException.ThrowIfNull(css);
        // The class [^}]* stops at the first closing brace, so each @font-face block is removed
        // only up to its own end.
        return Regex.Replace(css, @"@font-face\s*\{[^}]*\}", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    public static RecoveredPublicationStyle Recover(
        BookStyle style,
        string css,
        IReadOnlyList<BookStyleFontFile> fonts)
    {
        css = Regex.Replace(css, @"/\*[\s\S]*?\*/", "");
        // Every innermost `selectors { declarations }` pair becomes a rule, so rules nested inside
        // at-rule blocks such as @media are read as if they were top-level. A rule's index in this
        // list serves as its document order in Selected.
        var rules = Regex.Matches(css, @"([^{}]+)\{([^{}]*)\}")
            .Select(m => (
                Selectors: m.Groups[1].Value.Split(',').Select(NormalSelector).ToArray(),
                Declarations: Declarations(m.Groups[2].Value)))
            .ToList();
        // Custom properties are gathered from every rule whatever its selector, and a later
        // definition of the same name replaces an earlier one.
        var variables = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (_, declarations) in rules)
            foreach (var (name, value) in declarations)
                if (name.StartsWith("--", StringComparison.Ordinal)) variables[name] = value;

        var body = Selected("body", "p", ".chapter-body", ".chapter-body p");
        var bodySize = Points(Value(body, "font-size"), style.BodySizePt) ?? style.BodySizePt;
        // A --body-size variable overrides any font-size found on the body selectors.
        if (variables.TryGetValue("--body-size", out var variableSize))
            bodySize = Points(Resolve(variableSize), bodySize) ?? bodySize;
        var bodyFont = Family(Value(body, "font-family")) ?? style.BodyFont;
        style = style with
        {
            BodySizePt = Math.Clamp(bodySize, 8m, 18m),
            BodyFont = bodyFont,
            LineHeight = Number(Value(body, "line-height")) ?? style.LineHeight
        };

        var elements = BookStyleElements.Parse(style.Elements)
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        var selectors = new Dictionary<string, string[]>
        {
            ["body"] = ["body", "p", ".chapter-body", ".chapter-body p"],
            ["first_paragraph"] = ["body", "p", ".chapter-body p", ".chapter-body > p:first-child", ".first-paragraph"],
            ["h1"] = ["h1"],
            ["h2"] = ["h2"],
            ["h3"] = ["h3"],
            ["h4"] = ["h4"],
            ["h5"] = ["h5"],
            ["h6"] = ["h6"],
            ["book_title"] = ["h1", ".title-page h1", ".book-title"],
            ["subtitle"] = [".title-page p", ".subtitle", ".title-page .subtitle"],
            ["byline"] = [".title-page p", ".byline", ".title-page .byline"],
            ["chapter_title"] = ["h1", ".chapter-title"],
            ["chapter_number"] = [".chapter-number", ".chapter-kicker"],
            ["message"] = [".message", ".message-block"],
            ["status"] = [".status", ".system-block", ".system-line"],
            ["dateline"] = [".dateline", ".chapter-subtitle", ".chapter-dateline"],
            ["blockquote"] = ["blockquote"],
            ["code"] = ["pre", "code"],
            ["inline_code"] = ["code"],
            ["strong"] = ["strong"],
            ["emphasis"] = ["em"],
            ["link"] = ["a"],
            ["scene_break"] = ["hr", ".scene-break"],
            ["running"] = [".running-header", ".running-footer"],
            ["contents"] = [".toc li", ".toc a"]
        };
        foreach (var (role, roleSelectors) in selectors)
        {
            // A role with no matching declarations keeps its existing type unchanged. Roles such
            // as first_paragraph also list the body selectors, so they inherit body values before
            // their own selectors override them.
            var values = Selected(roleSelectors);
            if (values.Count == 0) continue;
            var type = elements.TryGetValue(role, out var existing) ? existing : new BookStyleType();
            if (Family(Value(values, "font-family")) is { } family) type.Font = family;
            // Relative sizes use the body size found above, so "1.2em" with an 11pt body gives
            // 13.2pt, which is then clamped to the range 6 to 36.
            if (Points(Value(values, "font-size"), bodySize) is { } size)
            {
                type.SizePt = Math.Clamp(size, 6m, 36m);
                type.SizeEm = null;
            }
            if (Value(values, "font-weight") is { } weight)
                type.Weight = weight switch
                {
                    "bold" => 700,
                    "normal" => 400,
                    _ when int.TryParse(weight, out var numeric) => Math.Clamp((int)Math.Round(numeric / 100m) * 100, 100, 900),
                    _ => type.Weight
                };
            if (Value(values, "font-style") is { } fontStyle)
                type.Italic = fontStyle is "italic" or "oblique";
            if (Value(values, "text-align") is { } align && BookStyleTypeAlign.IsValid(align))
                type.Align = align;
            if (Number(Value(values, "line-height")) is { } line)
                type.LineHeight = Math.Clamp(line, 1.0m, 2.5m);
            if (Value(values, "text-transform") == "uppercase")
                type.Transform = "uppercase";
            // This check comes after uppercase, so small-caps wins when both are declared. No
            // other value clears a transform that was already set.
            if (Value(values, "font-variant") == "small-caps")
                type.Transform = "small-caps";
            elements[role] = type;
        }
        style = style with { Elements = BookStyleElements.Serialise(elements) };

        var warnings = new List<string>();
        foreach (var role in BookStyleRoles.All)
        {
            // This resolves against the style serialised just above, so adjustments made in this
            // loop are not seen by later roles.
            var type = BookStyleElements.Resolve(style, role);
            if (type.Font is null) continue;
            var candidates = fonts.Where(f => f.Family.Equals(type.Font, StringComparison.OrdinalIgnoreCase)).ToList();
            // A family with no embedded file is left as it is, and no warning is given for it.
            if (candidates.Count == 0) continue;
            var weight = type.Weight ?? 400;
            var italic = type.Italic ?? false;
            if (!candidates.Any(f => f.Weight == weight && f.Italic == italic))
            {
                // Matching italic outranks weight distance. For example, wanting 600 normal from
                // faces 400 normal, 700 italic and 700 normal picks 700 normal. Ties keep the
                // order of the fonts list.
                var nearest = candidates.OrderBy(f => f.Italic == italic ? 0 : 1)
                    .ThenBy(f => Math.Abs(f.Weight - weight)).First();
                var adjusted = elements.TryGetValue(role, out var current) ? current : new BookStyleType();
                adjusted.Weight = nearest.Weight;
                adjusted.Italic = nearest.Italic;
                elements[role] = adjusted;
                warnings.Add($"{BookStyleRoles.Label(role)} uses the embedded {nearest.Weight}{(nearest.Italic ? " italic" : " normal")} face of {nearest.Family}; review this recovered type choice.");
            }
        }
        return new(style with { Elements = BookStyleElements.Serialise(elements) }, warnings);

        string Resolve(string text)
        {
            // Each pass replaces every var() with the property's value or else its fallback. An
            // unknown name with no fallback becomes empty. The limit of eight passes stops chains
            // or cycles from looping. For example, var(--a) where --a is "var(--b, 12pt)" and --b
            // is missing becomes " 12pt" on the second pass, which the trim turns into "12pt".
            for (var depth = 0; depth < 8 && text.Contains("var(", StringComparison.Ordinal); depth++)
                text = Regex.Replace(text, @"var\(\s*(--[\w-]+)\s*(?:,([^()]*))?\)",
                    match => variables.TryGetValue(match.Groups[1].Value, out var found) ? found : match.Groups[2].Value);
            return text.Trim();
        }

        Dictionary<string, string> Selected(params string[] wantedSelectors)
        {
            var wanted = wantedSelectors.Select(NormalSelector).ToHashSet(StringComparer.Ordinal);
            // Only selectors that are textually equal after whitespace normalisation match. There
            // is no descendant or cascade matching beyond these exact lists.
            var matched = rules
                .SelectMany((rule, index) => rule.Selectors.Where(wanted.Contains)
                    .Select(selector => (Selector: selector, rule.Declarations, Index: index)))
                .OrderBy(entry => Specificity(entry.Selector))
                .ThenBy(entry => entry.Index);
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in matched)
                foreach (var (name, value) in entry.Declarations)
                    result[name] = Resolve(value);
            return result;
        }
    }

    /// <summary>
    /// Collapsing whitespace lets ".chapter-body   p" match ".chapter-body p".
    /// </summary>
    private static string NormalSelector(string selector) => Regex.Replace(selector.Trim(), @"\s+", " ");

    /// <summary>
    /// ".chapter-body &gt; p:first-child" scores 2×10 for the '.' and ':' plus 1 for the element
    /// name "p", giving 21. "p" alone scores 1.
    /// </summary>
    private static int Specificity(string selector) =>
        selector.Count(c => c == '#') * 100 + selector.Count(c => c is '.' or ':' or '[') * 10 +
        Regex.Matches(selector, @"(?:^|\s|>)\s*[a-zA-Z]+").Count;

    private static Dictionary<string, string> Declarations(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A ';' inside a quoted value would split that declaration in two.
        foreach (var declaration in text.Split(';'))
        {
            var colon = declaration.IndexOf(':');
            // Pieces with no colon, or with an empty name, are skipped.
            if (colon <= 0) continue;
            values[declaration[..colon].Trim()] = declaration[(colon + 1)..]
                .Replace("!important", "", StringComparison.OrdinalIgnoreCase).Trim();
        }
        return values;
    }

    private static string? Value(IReadOnlyDictionary<string, string> values, string name) =>
        values.TryGetValue(name, out var value) ? value : null;

    private static decimal? Number(string? value) =>
        decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var result) ? result : null;

    private static string? Family(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Contains("var(", StringComparison.Ordinal)) return null;
        // Only the first family in the list is used, with its surrounding quotes removed.
        var first = value.Split(',')[0].Trim().Trim('"', '\'');
        if (!BookFontRules.IsSafeFamilyName(first)) return null;
        return BookStyleFonts.Canonical(first);
    }

    private static decimal? Points(string? value, decimal bodySize)
    {
        if (value is null) return null;
        // Only non-negative numbers with no unit or a pt, px, rem or em unit are accepted.
        // Percentages and keywords give null.
        var match = Regex.Match(value,
            @"^([0-9]+(?:\.[0-9]+)?|\.[0-9]+)\s*(pt|px|rem|em)?$");
        if (!match.Success) return null;
        var amount = decimal.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        return match.Groups[2].Value switch
        {
            "px" => amount * 0.75m,
            "em" or "rem" => amount * bodySize,
            _ => amount
        };
    }
}
