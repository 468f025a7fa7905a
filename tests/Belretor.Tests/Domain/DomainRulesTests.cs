/*
 * Unit tests for domain rules that need no database: manuscript body keys and owner checks,
 * billing webhook mapping, character sheet merging, parsing of timeline and character talk
 * replies, review note anchoring, and the helian media pack filter. MemoryStore is a
 * dictionary-backed IManuscriptStore, which lets the tests inspect exactly which keys were
 * written.
 */
using Belretor.Domain;
using Belretor.Domain.Entities;
using Xunit;

namespace Belretor.Tests.Domain;

public class DomainRulesTests
{
    /// <summary>
    /// Put overwrites, Get returns null for a missing key, Delete removes, and GetBytes always
    /// returns null.
    /// </summary>
    private sealed class MemoryStore : IManuscriptStore
    {
        public readonly Dictionary<string, string> Texts = new();
        public Task PutTextAsync(string key, string content, CancellationToken cancellationToken = default) { Texts[key] = content; return Task.CompletedTask; }
        public Task<string?> GetTextAsync(string key, CancellationToken cancellationToken = default) => Task.FromResult(Texts.GetValueOrDefault(key));
        public Task<byte[]?> GetBytesAsync(string key, CancellationToken cancellationToken = default) => Task.FromResult<byte[]?>(null);
        public Task DeleteAsync(string key, CancellationToken cancellationToken = default) { Texts.Remove(key); return Task.CompletedTask; }
    }

    [Fact]
    public async Task Bodies_are_written_under_a_normalised_key_and_read_only_by_their_owner()
    {
        var owner = Guid.NewGuid();
        var store = new MemoryStore();

        // The path has a leading backslash and a doubled slash; the returned key must come back
        // normalised to "{owner}/chapters/2.md".
        var key = await ManuscriptBodies.WriteAsync(store, $"\\{owner}//chapters/2.md", "New text", $"{owner}/chapters/1.md");
        // A body stored under another random owner's prefix, used to check that reads are limited
        // to the owner.
        store.Texts[$"{Guid.NewGuid()}/chapters/9.md"] = "Someone else's";

        Assert.Equal($"{owner}/chapters/2.md", key);
        // After the write, the normalised key is the only one under this owner's prefix.
        Assert.Equal([key], store.Texts.Keys.Where(k => k.StartsWith(owner.ToString())));
        Assert.Equal("New text", await ManuscriptBodies.ReadAsync(store, key, "cached", ownerId: owner));
        Assert.Equal("cached", await ManuscriptBodies.ReadAsync(store, store.Texts.Keys.First(k => k != key), "cached", ownerId: owner));
        Assert.Equal("cached", await ManuscriptBodies.ReadAsync(store, $"{owner}/missing.md", "cached", ownerId: owner));
    }

    [Fact]
    public void Stripe_events_become_period_resets_credit_packs_and_paused_subscriptions()
    {
        var author = Guid.NewGuid().ToString();
        var start = DateTimeOffset.UtcNow;

        var reset = BillingWebhookRules.FromPeriodReset("e1", BillingWebhookRules.InvoicePaid, author, "cus", "sub", start);
        // A paid checkout in payment mode for "credits" grants the credit pack's credits. The
        // event id is rebuilt from the checkout session id ("checkout.credits:cs_1") instead of
        // keeping "e2".
        var pack = BillingWebhookRules.FromCheckout("e2", BillingWebhookRules.CheckoutCompleted, "payment", "paid", author, "credits", null, null, "cus", null, "cs_1");
        var paused = BillingWebhookRules.FromSubscription("e3", BillingWebhookRules.SubscriptionUpdated, "paused", true, author, BillingCatalog.SubscriptionMonthly, "cus", "sub");

        Assert.Equal((BillingChangeKind.PeriodReset, start), (reset.Kind, reset.CreditsPeriodStart));
        Assert.Equal(BillingChangeKind.Ignore, BillingWebhookRules.FromPeriodReset("e1", BillingWebhookRules.InvoicePaid, author, "cus", "sub").Kind);
        Assert.Equal((BillingChangeKind.Credits, BillingCatalog.CreditPack.Credits, "checkout.credits:cs_1"), (pack.Kind, pack.ExtraCredits, pack.EventId));
        Assert.True(paused.Paused);
        Assert.Equal("paused", paused.SubscriptionStatus);
        Assert.Contains("paused", paused.Summary);
    }

    [Fact]
    public void A_merged_sheet_keeps_the_keepers_order_and_dates()
    {
        // A fixed date three days after the Unix epoch, so the kept dates can be compared exactly.
        var created = DateTimeOffset.UnixEpoch.AddDays(3);
        var keeper = new BibleEntry { Id = Guid.NewGuid(), Title = "Mara", SortOrder = 4, CreatedAt = created, UpdatedAt = created, StorageKey = "k" };
        var source = new BibleEntry { Id = Guid.NewGuid(), Title = "Mara Vell", SortOrder = 9, Age = "31" };

        // The keeper keeps its sort order 4, its dates and its storage key, while title and age
        // come from the source ("Mara Vell", "31").
        var merged = CharacterMergeRules.MergeSheet(keeper, [source]);

        Assert.Equal((4, created, created, "k"), (merged.SortOrder, merged.CreatedAt, merged.UpdatedAt, merged.StorageKey));
        Assert.Equal(("Mara Vell", "31"), (merged.Title, merged.Age));
    }

    [Fact]
    public void Timeline_replies_keep_only_valid_actions_up_to_the_cap()
    {
        // Seven valid updates follow one valid create, one create with no title and one unknown
        // tool. That makes eight valid actions, so a cap below eight must cut the list.
        var actions = string.Join(",", Enumerable.Repeat("""{"tool":"update_timeline_event","title":"Flood"}""", 7));
        var payload = TimelineTalkPrompt.ParseReply($$"""
            {"reply":"Two ideas.","timelineActions":[
              {"tool":"create_timeline_event","title":"The salt fails","storyStart":{"year":412,"month":3},"characters":["Mara"]},
              {"tool":"create_timeline_event"},{"tool":"delete_everything","title":"x"},{{actions}}]}
            """);

        Assert.Equal("Two ideas.", payload.Reply);
        // The count equals MaxPerReply: the invalid entries are gone and the list stops at the
        // cap.
        Assert.Equal(TimelineTalkActionRules.MaxPerReply, payload.TimelineActions!.Count);
        var first = payload.TimelineActions[0];
        // The first kept action is the titled create, with its story start read as year 412, month
        // 3.
        Assert.Equal(("create_timeline_event", "The salt fails", new StoryDate(412, 3)), (first.Tool, first.Title, first.StoryStart));
        Assert.Equal(["Mara"], first.Characters!);
        Assert.Equal(TimelineTalkActionStatuses.Pending, first.Status);
    }

    [Fact]
    public void A_character_answers_from_the_sheet_and_an_unreadable_reply_stays_prose()
    {
        var context = new CharacterConverseContext("Salt and Iron", "Mara", ["Book One"], "Stubborn.", "", ["\"No.\""],
            [new TalkThreadLine("author", "Why stay?")], "Will you leave?", "I am not leaving.");

        var turn = CharacterConversePrompt.UserTurn(context);
        // The reply arrives inside a ```json fence and must still be parsed into in-character text
        // and an aside.
        var reply = CharacterConversePrompt.Parse("```json\n{\"inCharacter\":\"Never.\",\"aside\":\"not in the sheet\"}\n```");

        // Line endings are normalised so the assertion holds whichever newline the platform uses.
        Assert.StartsWith("Series: Salt and Iron\n", turn.ReplaceLineEndings("\n"));
        Assert.Contains("I am not leaving.", turn);
        Assert.Contains(PreferenceTurn.SafetyPreamble, CharacterConversePrompt.SystemInstructions("Mara"));
        // The formatted reply is the in-character text, a blank line, then the aside in
        // parentheses.
        Assert.Equal("Never.\n\n(not in the sheet)", CharacterConversePrompt.FormatReply(reply));
        // Text that is not JSON becomes a payload holding the whole text as prose.
        Assert.Equal(new CharacterConversePayload("Just words."), CharacterConversePrompt.Parse("Just words."));
        Assert.Contains("American English", CharacterCastTalkPrompt.SystemInstructions("en-US"));
    }

    [Fact]
    public void A_review_note_is_anchored_in_the_chapter_that_holds_its_quote()
    {
        // "Mara left at dawn. " is 19 characters, so "The salt was gone." (18 characters) spans 19
        // to 37.
        var chapter = new ReviewChapterText(Guid.NewGuid(), Guid.NewGuid(), "Book", "One", "Mara left at dawn. The salt was gone.", 1);
        var other = chapter with { Id = Guid.NewGuid(), Body = "Nothing here." };

        // The chapter without the quote comes first and the quote is padded with spaces. The note
        // is still anchored in the chapter that holds the quote, with the quote trimmed and the
        // span worked out from the body.
        var anchored = ReviewPrompt.AnchorInChapters([other, chapter], new ReviewNoteDraft(null, null, " The salt was gone. ", "Tense?", ""));
        // The spans 1 and 2 are supplied, but the quote is found in no chapter given, so both
        // spans are cleared to null.
        var lost = ReviewPrompt.AnchorInChapters([other], new ReviewNoteDraft(1, 2, "The salt", "", ""));

        Assert.Equal((chapter.Id, 19, 37, "The salt was gone."), (anchored.ChapterId, anchored.SpanStart, anchored.SpanEnd, anchored.Quote));
        Assert.Equal((null, null), (lost.SpanStart, lost.SpanEnd));
    }

    [Fact]
    public void The_helian_pack_reads_books_zero_and_one_only_and_cuts_later_spoilers()
    {
        Assert.True(HelianMediaPackLoader.IsAllowedRelativePath("book-1/chapters/01-dawn.md"));
        Assert.False(HelianMediaPackLoader.IsAllowedRelativePath("book-2/chapters/01-dawn.md"));
        // Everything from the "## Book 2:" heading onwards is cut, together with the blank lines
        // before it.
        Assert.Equal("# Kindling\n\nSafe.", HelianMediaPackLoader.StripLaterBookSpoilers("# Kindling\n\nSafe.\n\n## Book 2: Shepherd Awakening\n\nSpoiler."));
    }
}
