/*
 * Pins one or two outputs from each of many domain rules: manuscript splitting, block classes,
 * person names, engagement hits, desk validation, contact status, place profiles, print CSS, pulse
 * geometry, stored actions and plain-word copy.
 */
using Belretor.Domain;
using Belretor.Domain.Entities;
using Xunit;

namespace Belretor.Tests.Contract;

public class ContractRulesTests
{
    [Fact]
    public void A_shouted_chapter_heading_imports_as_a_title_and_the_parser_is_open_to_the_importers()
    {
        // An en dash separates the number from a heading in capitals. The title comes back in
        // title case, with the numeral kept as II.
        var chapters = ManuscriptChapterSplit.FromPlainText("CHAPTER 3 – THE LONG ROAD PART II\n\nThey walked.", "Book");
        Assert.Equal(("The Long Road Part II", 3), (chapters[0].Title, chapters[0].Number));
        Assert.True(ManuscriptChapterSplit.LooksLikeOpener("Chapter 4: Home"));
    }

    [Fact]
    public void Quotes_and_lines_in_capitals_become_status_panels()
    {
        // A bracketed quote, a plain quote, a paragraph in capitals and an ordinary paragraph map
        // in turn to the four classes below, the last to none.
        var blocks = BookStyleBlocks.Classify(
            [new(PackBlockKind.Quote, "[LEVEL UP]"), new(PackBlockKind.Quote, "She wrote back."),
             new(PackBlockKind.Paragraph, "SYSTEM ONLINE"), new(PackBlockKind.Paragraph, "OK.")], special: true);
        Assert.Equal([BookStyleBlocks.SystemBlock, BookStyleBlocks.Message, BookStyleBlocks.System, null], blocks.Select(b => b.CssClass));
    }

    [Theory]
    [InlineData("Jean-Luc O'Brien", true)]
    [InlineData("Ada of Nine Gulls", true)]
    [InlineData("the ship", false)]
    [InlineData("R2-D2", false)]
    public void A_person_name_is_capitalised_name_tokens(string name, bool person) =>
        Assert.Equal(person, CanonEntityTypes.IsPerson(name));

    [Fact]
    public void An_engagement_hit_guesses_the_bot_and_keeps_only_the_referrer_host()
    {
        // The GPTBot agent marks an AI bot, and a full referrer URL is cut down to its host in
        // lower case.
        var ai = EngagementRules.Hit(DateTimeOffset.UnixEpoch, "api", "/x", "GET", 200, "web",
            userAgent: "Mozilla/5.0 (compatible; GPTBot/1.2)", referrerHost: "https://News.Example.com/a?b=1");
        // An unrecognised botKind becomes "other", and no referrer gives null.
        var person = EngagementRules.Hit(DateTimeOffset.UnixEpoch, "api", "/x", "GET", 200, "web",
            userAgent: "Mozilla/5.0 (X11; Linux) Firefox/140.0", botKind: "Weird");
        Assert.Equal((true, "ai", "news.example.com"), (ai.IsBot, ai.BotKind, ai.ReferrerHost));
        Assert.Equal((false, "other", null), (person.IsBot, person.BotKind, person.ReferrerHost));
    }

    [Fact]
    public void Desk_letters_and_idea_columns_refuse_what_they_do_not_know()
    {
        // "everyone" is not a recipient group the rules know; "promoters" is.
        Assert.Equal("Choose who should receive this letter.", NpsReplyRules.Validate("everyone", null, "Hi", "Thanks"));
        Assert.Null(NpsReplyRules.Validate("promoters", null, "Hi", "Thanks"));
        // The space in "to do" is what makes the slug invalid.
        Assert.Equal("Column slug must be letters, numbers, dashes, or underscores.", IdeasRules.Validate("spark", "Moth", "", "to do"));
        // The column slug to-do appears as To do in the label.
        Assert.Equal("Move Moth to To do", IdeaBoardActionRules.Label(new IdeaBoardAction("move_idea_card", Title: "Moth", Column: "to-do")));
    }

    [Fact]
    public void An_arc_reader_sent_or_stubbed_or_still_being_sent_counts_as_contacted()
    {
        var now = DateTimeOffset.UnixEpoch;
        Assert.True(ArcRoundRules.AlreadyContacted(MailStatuses.Stub));
        // A Sending status counts as contact one minute in but not ten minutes in, measured
        // against the now passed.
        Assert.True(ArcRoundRules.AlreadyContacted(MailStatuses.Sending, now.AddMinutes(-1), now));
        Assert.False(ArcRoundRules.AlreadyContacted(MailStatuses.Sending, now.AddMinutes(-10), now));
    }

    [Fact]
    public void A_place_profile_is_written_into_the_body_and_read_back()
    {
        var markdown = PlaceProfileMarkdown.Compose("Old notes", "North", null, new PlaceProfile(Look: "Grey stone"));
        PlaceProfileMarkdown.Split(markdown, out _, out var profile);
        Assert.Contains("Region: North", markdown);
        Assert.Equal("Grey stone", profile.Look);
    }

    [Fact]
    public void Advanced_css_sets_the_print_page_and_margins_within_bounds()
    {
        var style = BookStyleRules.Default(Guid.Empty, DateTimeOffset.UnixEpoch) with
        {
            StyleMode = BookStyleModes.Advanced,
            ExtraCss = ":root{--print-margin-top: 1in; --print-margin-inside: 3in} @page { size: 6in 9in; }",
        };
        // The 6in by 9in page becomes "6x9" and the 1in top margin is taken. The 3in inside margin
        // is held to 2, and the bottom margin, which is not set, comes back as 0.75.
        var applied = BookStyleCssMetrics.Apply(style);
        Assert.Equal(("6x9", 1m, 2m, 0.75m), (applied.PageSize, applied.MarginTopIn, applied.MarginInsideIn, applied.MarginBottomIn));
    }

    [Fact]
    public void A_pulse_reading_of_five_sits_mid_lane()
    {
        var chapter = new Chapter { Id = Guid.NewGuid(), Title = "One", BodyMarkdown = "Words here.", WordCount = 1000 };
        var layout = PulseCanvasGeometry.Build(PulseStructure.FromChapters([chapter]),
            [new PulsePoint { ChapterId = chapter.Id, Track = "tension", Value = 5, OffsetWords = 500 }]);
        // A value of 5 is expected at the vertical middle of the tension lane, as the path's first
        // point at x 0.
        var index = layout.Rows.Select(row => row.Track).ToList().IndexOf("tension");
        var mid = PulseHeatmap.LaneTop(index) + PulseHeatmap.LaneHeight / 2;
        Assert.StartsWith($"M 0 {mid}", PulseHeatmap.Lanes(layout)[index].LinePath);
    }

    [Fact]
    public void Talk_actions_survive_storage_and_a_blog_reply_is_read_from_a_fenced_answer()
    {
        var stored = PlotTalkActionRules.ToJson([new PlotTalkAction("create_plot_card", Title: "The fall")]);
        // Actions written to JSON read back with the same title.
        Assert.Equal("The fall", Assert.Single(PlotTalkActionRules.FromJson(stored)).Title);

        var reply = BlogAssistParser.Parse("Sure!\n```json\n{\"title\":\"Spring notes\",\"tags\":\"craft, drafts\"}\n```");
        // The title comes from the fenced JSON. The reply is fixed text, not the chatter around
        // the fence.
        Assert.Equal(("Spring notes", "Here is a proposal. Nothing is saved until you use it."), (reply.Title, reply.Reply));
    }

    [Fact]
    public void Status_and_cost_copy_read_in_plain_words()
    {
        Assert.Equal("Working", ReviewStatuses.Label(ReviewStatuses.Running));
        Assert.Equal("Low · about 6 credits", BookAiActions.CostCopy("characters", 10));
    }
}
