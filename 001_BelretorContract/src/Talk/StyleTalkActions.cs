/*
 * Turns the style requests a chat model writes into StyleTalkAction records, stores them as JSON,
 * labels them for approval buttons and merges one into a book's BookStyle. Parse reads a fresh
 * reply and FromJson reloads a stored array, and both send every item through FromElement.
 * FromElement is the single gate: it canonicalises tool and preset names, reads each field
 * leniently and drops any action that would change nothing. Overlay then builds a new BookStyle in
 * which set action fields win over a baseline, which is either the current record or a freshly
 * built preset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Belretor.Domain.Entities;

namespace Belretor.Domain;

/// <summary>Rules for the structured style requests a chat model makes in Style Talk.</summary>
public static class StyleTalkActionRules
{
    /// <summary>
    /// Only Parse applies this cap; FromJson reloads a stored array of any length.
    /// </summary>
    public const int MaxPerReply = 4;

    /// <summary>
    /// Callers pass the output of NormaliseTool, so aliases such as "css" or "font" have already
    /// been mapped onto one of these five catalog names.
    /// </summary>
    public static bool IsStyleTool(string? tool) =>
        tool is DeskMcpCatalog.ListBookStyle or DeskMcpCatalog.UpdateBookStyle
             or DeskMcpCatalog.UpdateStyleCss or DeskMcpCatalog.ApplyStylePreset or DeskMcpCatalog.AddBookFont;

    /// <summary>Canonicalise an action tag. Accepts both the process-engine name
    /// and the style-domain alias so a chat model can use whichever it remembers.</summary>
    public static string NormaliseTool(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "list" or "list_book_style" or "list_style" or "get_book_style" => DeskMcpCatalog.ListBookStyle,
        "edit" or "update" or "update_book_style" or "update_style" => DeskMcpCatalog.UpdateBookStyle,
        "update_css" or "css" or "update_style_css" or "extra_css" => DeskMcpCatalog.UpdateStyleCss,
        "preset" or "apply_preset" or "apply_style_preset" => DeskMcpCatalog.ApplyStylePreset,
        "font" or "add_google_font" or "add_book_font" or "add_font" => DeskMcpCatalog.AddBookFont,
        _ => (value ?? "").Trim()
    };

    /// <summary>Read the validated <c>styleActions</c> array from a model's JSON.</summary>
    public static IReadOnlyList<StyleTalkAction> Parse(JsonElement root)
    {
        // A missing styleActions property or a non-array value gives an empty list rather than an
        // error, so a reply that only talks yields no actions.
        if (!root.TryGetProperty("styleActions", out var items) || items.ValueKind != JsonValueKind.Array)
            return [];
        var actions = new List<StyleTalkAction>();
        foreach (var item in items.EnumerateArray())
        {
            // The cap counts accepted actions only, so rejected items do not use a slot: for items
            // [invalid, a, b, c, d, e], actions a to d are kept and e is never read.
            if (actions.Count >= MaxPerReply) break;
            var action = FromElement(item);
            if (action is not null) actions.Add(action);
        }
        return actions;
    }

    /// <summary>
    /// Expects a top-level array such as ToJson writes. Blank text, a non-array root or malformed
    /// JSON all give an empty list instead of throwing.
    /// </summary>
    public static IReadOnlyList<StyleTalkAction> FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return [];
            var parsed = new List<StyleTalkAction>();
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                var action = FromElement(item);
                if (action is not null) parsed.Add(action);
            }
            return parsed;
        }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Each action is projected through ToWire, so the stored shape is the anonymous object's
    /// member list, serialised with the AiStream.Json options.
    /// </summary>
    public static string ToJson(IEnumerable<StyleTalkAction> actions) =>
        JsonSerializer.Serialize(actions.Select(ToWire), AiStream.Json);

    /// <summary>Button label. The model writes this beforehand so the chat can say
    /// what the author is about to approve instead of showing a raw tool name.</summary>
    public static string Label(StyleTalkAction action)
    {
        // A model-written summary always wins. Otherwise the label comes from the tool, e.g. an
        // AddBookFont action with Family "Lora" reads "Add Lora".
        if (!string.IsNullOrWhiteSpace(action.Summary)) return action.Summary;
        return action.Tool switch
        {
            DeskMcpCatalog.ListBookStyle => "Look at the current style",
            DeskMcpCatalog.ApplyStylePreset when !string.IsNullOrWhiteSpace(action.Preset)
                => "Start from " + BookStylePresets.Label(action.Preset),
            DeskMcpCatalog.ApplyStylePreset => "Apply a preset",
            DeskMcpCatalog.UpdateStyleCss => CssLabel(action),
            DeskMcpCatalog.AddBookFont when !string.IsNullOrWhiteSpace(action.Family) => "Add " + action.Family,
            DeskMcpCatalog.AddBookFont => "Add a Google Font",
            _ => "Update the style"
        };
    }

    /// <summary>True when at least one action changed the stored settings.</summary>
    public static bool AppliedAny(IEnumerable<StyleTalkAction>? actions) =>
        actions?.Any(a => a.Status == "applied") == true;

    /// <summary>Apply the validated settings over the book's current sparse record.
    /// Omitted fields keep the existing value; nothing is written back to scene text.</summary>
    public static BookStyle Overlay(BookStyle current, StyleTalkAction action, DateTimeOffset now)
    {
        // Listing and adding a font leave the style record untouched, so the same instance is
        // returned.
        if (action.Tool is DeskMcpCatalog.ListBookStyle or DeskMcpCatalog.AddBookFont) return current;
        // The baseline is a new preset record only when the tool is ApplyStylePreset and the
        // preset is valid. In every other case it is the current record, so fields the action
        // omits keep their stored values.
        var preset = action.Tool == DeskMcpCatalog.ApplyStylePreset
                     && BookStylePresets.IsValid(action.Preset)
            ? BookStyleRules.FromPreset(action.Preset!, current.BookId, now)
            : current;
        var currentCss = current.ExtraCss ?? "";
        // Non-blank action CSS either replaces the stored CSS or is appended after a newline, e.g.
        // "p{}" plus appended "h1{}" gives "p{}\nh1{}". Without action CSS, applying a preset
        // keeps the book's own CSS rather than the preset's, and other tools keep the baseline's,
        // which is the current record.
        var extraCss = !string.IsNullOrWhiteSpace(action.ExtraCss)
            ? string.Equals(action.ExtraCssMode, "append", StringComparison.OrdinalIgnoreCase)
                ? $"{currentCss}\n{action.ExtraCss}"
                : action.ExtraCss
            : action.Tool == DeskMcpCatalog.ApplyStylePreset ? currentCss : preset.ExtraCss;
        var currentEbook = current.EbookCss ?? "";
        // The same ExtraCssMode governs ebook CSS. Here the test is for null rather than blank, so
        // a non-null blank value still replaces or appends.
        var ebookCss = action.EbookCss != null
            ? string.Equals(action.ExtraCssMode, "append", StringComparison.OrdinalIgnoreCase)
                ? $"{currentEbook}\n{action.EbookCss}"
                : action.EbookCss
            : action.Tool == DeskMcpCatalog.ApplyStylePreset ? currentEbook : preset.EbookCss ?? "";
        // Elements start from the baseline's stored set. Action entries override only their own
        // roles, and only when the role is valid and the type non-null, so roles the action does
        // not mention survive.
        var elements = BookStyleElements.Parse(preset.Elements);
        if (action.Elements is { Count: > 0 })
        {
            // The merge builds a new dictionary with ordinal keys, so role names are matched
            // case-sensitively.
            var merged = new Dictionary<string, BookStyleType>(elements, StringComparer.Ordinal);
            foreach (var (role, type) in action.Elements)
                if (BookStyleRoles.IsValid(role) && type is not null) merged[role] = type;
            elements = merged;
        }
        // Each field takes the action's value when it is set and the baseline's otherwise. String
        // fields go through First, so a blank action value counts as absent. The preview fields
        // always come from the current record, and UpdatedAt is stamped with the caller's time.
        var inherited = new BookStyle
        {
            BookId = current.BookId,
            Preset = action.Preset is not null && BookStylePresets.IsValid(action.Preset)
                ? action.Preset : preset.Preset,
            BodyFont = First(action.BodyFont, preset.BodyFont),
            HeadingFont = First(action.HeadingFont, preset.HeadingFont),
            BodySizePt = action.BodySizePt ?? preset.BodySizePt,
            LineHeight = action.LineHeight ?? preset.LineHeight,
            Alignment = First(action.Alignment, preset.Alignment),
            PageSize = First(action.PageSize, preset.PageSize),
            MarginTopIn = action.MarginTopIn ?? preset.MarginTopIn,
            MarginBottomIn = action.MarginBottomIn ?? preset.MarginBottomIn,
            MarginInsideIn = action.MarginInsideIn ?? preset.MarginInsideIn,
            MarginOutsideIn = action.MarginOutsideIn ?? preset.MarginOutsideIn,
            ShowChapterNumber = action.ShowChapterNumber ?? preset.ShowChapterNumber,
            ShowChapterTitle = action.ShowChapterTitle ?? preset.ShowChapterTitle,
            DropCap = action.DropCap ?? preset.DropCap,
            SceneBreakGlyph = First(action.SceneBreakGlyph, preset.SceneBreakGlyph),
            RunningHeader = First(action.RunningHeader, preset.RunningHeader),
            RunningFooter = First(action.RunningFooter, preset.RunningFooter),
            PaperStock = First(action.PaperStock, preset.PaperStock),
            ChapterOpener = First(action.ChapterOpener, preset.ChapterOpener),
            SpecialBlocks = action.SpecialBlocks ?? preset.SpecialBlocks,
            ExtraCss = extraCss ?? "",
            StyleMode = action.StyleMode is not null ? BookStyleModes.Canonical(action.StyleMode) : preset.StyleMode,
            EbookCss = ebookCss,
            Elements = BookStyleElements.Serialise(elements),
            PreviewHtml = current.PreviewHtml,
            PreviewSourceHash = current.PreviewSourceHash,
            PreviewBuiltAt = current.PreviewBuiltAt,
            UpdatedAt = now
        };
        // Switching to an Advanced mode without its CSS is unusable. Seed the
        // styleable-element template so the author starts from a working document.
        return BookStyleModes.IsAdvanced(inherited.StyleMode)
               && string.IsNullOrWhiteSpace(inherited.ExtraCss)
               && string.IsNullOrWhiteSpace(inherited.EbookCss)
            ? BookStyleCssTemplate.SeedAdvanced(inherited) : inherited;
    }

    private static StyleTalkAction? FromElement(JsonElement item)
    {
        // Non-object items are skipped. The tool name is read from "tool" or, failing that,
        // "name", and is canonicalised before the style-tool check.
        if (item.ValueKind != JsonValueKind.Object) return null;
        var tool = NormaliseTool(ReadString(item, "tool") ?? ReadString(item, "name"));
        if (!IsStyleTool(tool)) return null;
        // CSS is accepted under "extraCss" or "css" and cut to BookStyleExtraCss.MaxLength before
        // it is stored.
        var extraCss = TextLimit.Truncate(ReadString(item, "extraCss") ?? ReadString(item, "css"), BookStyleExtraCss.MaxLength);
        // Anything other than append replaces the stored CSS.
        var mode = ReadString(item, "extraCssMode") ?? ReadString(item, "cssMode");
        // The mode ends up as exactly "append" or "replace", so a missing or unknown value
        // replaces.
        mode = string.Equals(mode, "append", StringComparison.OrdinalIgnoreCase) ? "append" : "replace";
        IReadOnlyDictionary<string, BookStyleType>? elements = null;
        // Malformed element JSON sets elements to null, which drops only the element overrides and
        // keeps the rest of the action.
        if (item.TryGetProperty("elements", out var elementsElement) && elementsElement.ValueKind == JsonValueKind.Object)
        {
            try
            {
                elements = JsonSerializer.Deserialize<Dictionary<string, BookStyleType>>(
                    elementsElement, BookStyleElements.JsonOptions);
            }
            catch (JsonException) { elements = null; }
        }

        // Every parsed action starts as "pending", whatever status the input carried. The Read
        // helpers turn values of the wrong type into null, which counts as absent. StyleMode is
        // kept only when BookStyleModes accepts it, and then in canonical form.
        var action = new StyleTalkAction(
            Tool: tool,
            Status: "pending",
            Preset: CanonicalPreset(ReadString(item, "preset")),
            BodyFont: ReadString(item, "bodyFont"),
            HeadingFont: ReadString(item, "headingFont"),
            BodySizePt: ReadDecimal(item, "bodySizePt"),
            LineHeight: ReadDecimal(item, "lineHeight"),
            Alignment: ReadString(item, "alignment"),
            PageSize: ReadString(item, "pageSize"),
            MarginTopIn: ReadDecimal(item, "marginTopIn"),
            MarginBottomIn: ReadDecimal(item, "marginBottomIn"),
            MarginInsideIn: ReadDecimal(item, "marginInsideIn"),
            MarginOutsideIn: ReadDecimal(item, "marginOutsideIn"),
            ShowChapterNumber: ReadBool(item, "showChapterNumber"),
            ShowChapterTitle: ReadBool(item, "showChapterTitle"),
            DropCap: ReadBool(item, "dropCap"),
            SceneBreakGlyph: TextLimit.Truncate(ReadString(item, "sceneBreakGlyph"), BookStyleRules.MaxSceneBreakLength),
            RunningHeader: ReadString(item, "runningHeader"),
            RunningFooter: ReadString(item, "runningFooter"),
            PaperStock: ReadString(item, "paperStock"),
            ChapterOpener: ReadString(item, "chapterOpener"),
            SpecialBlocks: ReadBool(item, "specialBlocks"),
            ExtraCss: string.IsNullOrWhiteSpace(extraCss) ? null : extraCss,
            ExtraCssMode: mode,
            StyleMode: ReadString(item, "styleMode") is { } styleMode && !string.IsNullOrWhiteSpace(styleMode)
                && BookStyleModes.IsValid(styleMode) ? BookStyleModes.Canonical(styleMode) : null,
            EbookCss: TextLimit.Truncate(ReadString(item, "ebookCss"), BookStyleExtraCss.MaxLength),
            Family: TextLimit.Truncate(ReadString(item, "family")
                ?? ReadString(item, "font") ?? ReadString(item, "fontFamily"), BookFontRules.MaxFamilyLength),
            Summary: ReadString(item, "summary"),
            Elements: elements);

        // A preset action without a valid preset is not an action. An update with no
        // visual field is also not an action; the model is talking, not changing.
        if (tool == DeskMcpCatalog.ApplyStylePreset && !BookStylePresets.IsValid(action.Preset)) return null;
        // A CSS update needs at least one non-blank sheet. ExtraCss was already turned to null
        // when blank.
        if (tool == DeskMcpCatalog.UpdateStyleCss
            && string.IsNullOrWhiteSpace(action.ExtraCss) && string.IsNullOrWhiteSpace(action.EbookCss))
            return null;
        // Font actions need a family, which may come from "family", "font" or "fontFamily".
        if (tool == DeskMcpCatalog.AddBookFont && string.IsNullOrWhiteSpace(action.Family)) return null;
        // An update carrying no style field at all is dropped.
        if (tool == DeskMcpCatalog.UpdateBookStyle && !HasStyleFields(action)) return null;
        return action;
    }

    /// <summary>
    /// Any non-null field counts, even a blank ebook CSS string. Family and Summary are not style
    /// fields, so an update carrying only a summary is rejected.
    /// </summary>
    private static bool HasStyleFields(StyleTalkAction action) =>
        action.Preset is not null || action.BodyFont is not null || action.HeadingFont is not null
        || action.BodySizePt is not null || action.LineHeight is not null
        || action.Alignment is not null || action.PageSize is not null
        || action.MarginTopIn is not null || action.MarginBottomIn is not null
        || action.MarginInsideIn is not null || action.MarginOutsideIn is not null
        || action.ShowChapterNumber is not null || action.ShowChapterTitle is not null
        || action.DropCap is not null || action.SceneBreakGlyph is not null
        || action.RunningHeader is not null || action.RunningFooter is not null
        || action.PaperStock is not null || action.ChapterOpener is not null
        || action.SpecialBlocks is not null || action.ExtraCss is not null
        || action.StyleMode is not null || action.EbookCss is not null
        || action.Elements is { Count: > 0 };

    /// <summary>
    /// The key is trimmed, lower-cased and has spaces turned into underscores, so "Trade Paperback"
    /// becomes "trade_paperback". An unrecognised key passes only when BookStylePresets accepts the
    /// trimmed original spelling, and otherwise gives null.
    /// </summary>
    private static string? CanonicalPreset(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var key = value.Trim().ToLowerInvariant().Replace(' ', '_');
        return key switch
        {
            "trade" or "paperback" or "trade_paperback" => "trade_paperback",
            "compact" => "compact",
            "manuscript" => "manuscript",
            _ => BookStylePresets.IsValid(value.Trim()) ? value.Trim() : null
        };
    }

    private static string CssLabel(StyleTalkAction action)
    {
        var print = !string.IsNullOrWhiteSpace(action.ExtraCss);
        var ebook = !string.IsNullOrWhiteSpace(action.EbookCss);
        // When both sheets are blank this also reads "Update print CSS", but FromElement never
        // yields such a CSS action.
        return print && ebook ? "Update print and ebook CSS" : ebook ? "Update ebook CSS" : "Update print CSS";
    }

    /// <summary>
    /// A blank preferred value falls back. The preferred value is trimmed, but the fallback is
    /// returned unchanged.
    /// </summary>
    private static string? First(string? preferred, string? fallback) =>
        string.IsNullOrWhiteSpace(preferred) ? fallback : preferred.Trim();

    /// <summary>
    /// Only JSON strings are read, so a number or boolean in a text field gives null.
    /// </summary>
    private static string? ReadString(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    /// <summary>
    /// Accepts JSON true and false, and strings that bool.TryParse accepts, such as "True" or
    /// "false". A missing property or any other value gives null.
    /// </summary>
    private static bool? ReadBool(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var value)) return null;
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(value.GetString(), out var parsed) => parsed,
            _ => null
        };
    }

    private static decimal? ReadDecimal(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var value)) return null;
        // A number too large for decimal fails TryGetDecimal and falls through to the string
        // check, which it also fails, so it ends as null.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number)) return number;
        // Numeric strings are parsed with the invariant culture, so "11.5" gives 11.5 and "1,000"
        // gives 1000. Anything else gives null.
        if (value.ValueKind == JsonValueKind.String
            && decimal.TryParse(value.GetString(), NumberStyles.Number,
                CultureInfo.InvariantCulture, out var parsed)) return parsed;
        return null;
    }

    /// <summary>Stored action wire shape.</summary>
    private static object ToWire(StyleTalkAction action) => new
    {
        action.Tool,
        action.Status,
        action.Preset,
        action.BodyFont,
        action.HeadingFont,
        action.BodySizePt,
        action.LineHeight,
        action.Alignment,
        action.PageSize,
        action.MarginTopIn,
        action.MarginBottomIn,
        action.MarginInsideIn,
        action.MarginOutsideIn,
        action.ShowChapterNumber,
        action.ShowChapterTitle,
        action.DropCap,
        action.SceneBreakGlyph,
        action.RunningHeader,
        action.RunningFooter,
        action.PaperStock,
        action.ChapterOpener,
        action.SpecialBlocks,
        action.ExtraCss,
        action.ExtraCssMode,
        action.StyleMode,
        action.EbookCss,
        action.Family,
        action.Summary,
        action.Elements
    };
}
