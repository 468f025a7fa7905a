/*
 * Holds the Desk tool names as string constants and gathers them into two read-only lists. Tools
 * names every constant exactly once, twenty-four in all, but places the plot names between the
 * timeline and character names rather than in declaration order. StyleTools is a five-name subset
 * of Tools covering the book style, CSS, preset and font names. A new constant appears in neither
 * list until it is written into them by hand.
 */
using System.Collections.Generic;

namespace Belretor.Domain;

/// <summary>Names of the callable Desk tools.</summary>
public static class DeskMcpCatalog
{
    /// <summary>
    /// Each value is a lowercase snake_case string; these strings, not the constant names, are what
    /// the lists hold.
    /// </summary>
    public const string ProposeBibleEntry = "propose_bible_entry";
    public const string ProposeTimelineEvents = "propose_timeline_events";
    public const string ListBible = "list_bible";
    public const string GetBibleEntry = "get_bible_entry";
    public const string ListIdeaBoard = "list_idea_board";
    public const string CreateIdeaCard = "create_idea_card";
    public const string UpdateIdeaCard = "update_idea_card";
    public const string MoveIdeaCard = "move_idea_card";
    public const string ListTimeline = "list_timeline";
    public const string CreateTimelineEvent = "create_timeline_event";
    public const string UpdateTimelineEvent = "update_timeline_event";
    public const string UpdateCharacter = "update_character";
    public const string ImagineCharacter = "imagine_character";
    public const string MergeCharacters = "merge_characters";
    public const string SweepCharacters = "sweep_characters";
    public const string ListBookStyle = "list_book_style";
    public const string UpdateBookStyle = "update_book_style";
    public const string UpdateStyleCss = "update_style_css";
    public const string ApplyStylePreset = "apply_style_preset";
    public const string AddBookFont = "add_book_font";

    public const string ListPlot = "list_plot";
    public const string CreatePlotThread = "create_plot_thread";
    public const string CreatePlotCard = "create_plot_card";
    public const string UpdatePlotCard = "update_plot_card";

    /// <summary>
    /// The list order is the order written here, so anything that enumerates Tools sees the plot
    /// names before the character names.
    /// </summary>
    public static readonly IReadOnlyList<string> Tools =
    [
        ProposeBibleEntry, ProposeTimelineEvents, ListBible, GetBibleEntry,
        ListIdeaBoard, CreateIdeaCard, UpdateIdeaCard, MoveIdeaCard,
        ListTimeline, CreateTimelineEvent, UpdateTimelineEvent,
        ListPlot, CreatePlotThread, CreatePlotCard, UpdatePlotCard,
        UpdateCharacter, ImagineCharacter, MergeCharacters, SweepCharacters,
        ListBookStyle, UpdateBookStyle, UpdateStyleCss, ApplyStylePreset, AddBookFont
    ];

    /// <summary>Service tools, not process-engine command names.</summary>
    public static readonly IReadOnlyList<string> StyleTools =
        [ListBookStyle, UpdateBookStyle, UpdateStyleCss, ApplyStylePreset, AddBookFont];
}
