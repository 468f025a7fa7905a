/*
 * Checks how a style's Elements JSON is parsed, resolved per role, normalised, turned into CSS and
 * validated.
 */
using Belretor.Domain;
using Belretor.Domain.Entities;
using Xunit;

namespace Belretor.Tests.Contract;

public class BookStyleElementsTests
{
    private static BookStyle Style(string elements) =>
        BookStyleRules.Default(Guid.NewGuid(), DateTimeOffset.UnixEpoch) with { Elements = elements };

    [Fact]
    public void Elements_are_parsed_resolved_and_written_back_in_role_order()
    {
        // Holds an unknown role, an empty element and body listed last, to show what Normalise
        // drops and reorders.
        var style = Style("""{"h1":{"italic":true},"nonsense":{"weight":700},"code":{},"body":{"sizePt":12,"firstLineIndentEm":1.5,"font":"Lora"}}""");

        Assert.Equal(12m, BookStyleElements.Resolve(style, BookStyleRoles.Body).SizePt);
        Assert.Null(BookStyleElements.Resolve(style, BookStyleRoles.Blockquote).Font);
        // Unknown and empty roles are gone, body comes before h1, and body's properties are
        // rewritten in a fixed order.
        Assert.Equal("""{"body":{"font":"Lora","sizePt":12,"firstLineIndentEm":1.5},"h1":{"italic":true}}""",
            BookStyleRules.Normalise(style).Elements);
        Assert.Contains("font-size:12pt", BookStyleSheet.TypeRules(style, ""));
        Assert.Equal(["Lora"], BookStyleElements.GoogleFamiliesUsed(style));
        // Text that is not JSON parses to no elements instead of throwing.
        Assert.Empty(BookStyleElements.Parse("not json"));
    }

    [Fact]
    public void A_valid_style_passes_and_an_element_with_both_sizes_is_refused()
    {
        Assert.Null(BookStyleRules.Validate(Style("""{"chapter_title":{"sizePt":18,"weight":700,"align":"center"}}""")));
        Assert.Equal("Chapter title: choose a point size or a relative size, not both.",
            BookStyleRules.Validate(Style("""{"chapter_title":{"sizePt":18,"sizeEm":2}}""")));
    }
}
