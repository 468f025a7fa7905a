/*
 * Checks canon search ranking and filtering, its tokeniser, and the fallback for a fact's stored
 * order.
 */
using Belretor.Domain;
using Xunit;

namespace Belretor.Tests.Contract;

public class CanonRetrieveTests
{
    private static CanonMemoryItem Fact(string subject, string predicate, string value, int order, string status = "observed") =>
        CanonMemoryItem.FromAssertion(Guid.NewGuid(), subject, predicate, "", value, "world", status, "", order);

    [Fact]
    public void Hits_rank_a_named_fact_first_and_keep_to_the_lens()
    {
        var named = Fact("Ada", "carries", "the silver compass", 5);
        var keyword = Fact("Brann", "lost", "a silver compass", 3);
        var later = Fact("Ada", "sold", "the silver compass", 40);
        var rejected = Fact("Ada", "stole", "the silver compass", 2, "rejected");
        var unrelated = Fact("Corin", "sails", "north", 1);

        // With the lens at order 10, the fact at order 40, the rejected fact and the unrelated
        // fact are all left out.
        var hits = CanonRetrieve.Search("Where is Ada's compass?", [unrelated, later, rejected, keyword, named], new CanonLens(AtOrder: 10));

        Assert.Equal([named, keyword], hits.Select(hit => hit.Item));
        // The first token is skipped. The rest show "Ada's" reduced to ada, with "is" and "the"
        // absent.
        Assert.Equal(["ada", "compass"], CanonRetrieve.Tokens("Where is the Ada's compass?").Skip(1));
    }

    /// <summary>
    /// When the narrative order is 0, the expected 2,003,001 fits book 2 × 1,000,000 + chapter 3 ×
    /// 1,000 + scene 1.
    /// </summary>
    [Theory]
    [InlineData(7, 7)]
    [InlineData(0, 2_003_001)]
    public void Stored_order_falls_back_to_book_chapter_and_scene(int narrativeOrder, int expected) =>
        Assert.Equal(expected, CanonRetrieve.StoredOrder(narrativeOrder, 2, 3, 1));
}
