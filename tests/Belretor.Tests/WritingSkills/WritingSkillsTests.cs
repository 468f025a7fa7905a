/*
 * Tests the bundled writing-skill catalogue and the selection helpers built on it. The catalogue
 * is loaded once into a static field shared by every test. It is then checked for id order,
 * selection by task type or explicit ids, the size budget of the combined guidance and the
 * parser's refusal of malformed skill resources.
 */
using Belretor.WritingSkills;
using Xunit;

namespace Belretor.Tests.WritingSkills;

public class WritingSkillsTests
{
	private static readonly IReadOnlyList<WritingSkill> Catalog = WritingSkillCatalog.LoadBundled();

	[Fact]
	public void Bundled_catalogue_loads_in_id_order()
	{
		// Ids come in this order, and every skill's instructions begin with a top-level Markdown
		// heading once leading whitespace is trimmed.
		Assert.Equal(["dialogue", "line-editing", "scene-drafting"], Catalog.Select(s => s.Id));
		Assert.All(Catalog, s => Assert.StartsWith("# ", s.Instructions.TrimStart()));
		Assert.Equal(["draft", "revise"], Catalog[0].TaskTypes);
	}

	[Fact]
	public void Selects_by_task_type_or_explicit_ids_and_refuses_unknown_ids()
	{
		// Task type revise keeps dialogue and line-editing and leaves scene-drafting out.
		Assert.Equal(["dialogue", "line-editing"], WritingSkillSelection.Select(Catalog, "revise").Select(s => s.Id));
		// Explicit ids take precedence: dialogue lists draft yet is not added.
		Assert.Equal(["line-editing"], WritingSkillSelection.Select(Catalog, "draft", ["line-editing"]).Select(s => s.Id));
		// One unknown id, plotting, makes the whole selection throw.
		Assert.Throws<ArgumentException>(() => WritingSkillSelection.Select(Catalog, "draft", ["dialogue", "plotting"]));
	}

	[Fact]
	public void Guidance_fits_its_budget_or_is_refused_whole()
	{
		var guidance = WritingSkillSelection.BuildGuidance(Catalog);
		Assert.StartsWith("## Writing skill: dialogue (version 1.0.0)\n# Dialogue", guidance);
		// A budget equal to the text's own length returns it unchanged; one character less throws
		// rather than truncating.
		Assert.Equal(guidance, WritingSkillSelection.BuildGuidance(Catalog, guidance.Length));
		Assert.Throws<ArgumentException>(() => WritingSkillSelection.BuildGuidance(Catalog, guidance.Length - 1));
	}

	[Theory]
	[InlineData("a", false, false, "Missing frontmatter")]
	[InlineData("a", true, true, "duplicate writing skill ID")]
	[InlineData("b", true, false, "Expected matching name")]
	public void Parser_refuses_bad_skills(string name, bool frontmatter, bool twice, string reason)
	{
		// Valid frontmatter gives the name, a version and the draft task type; without it the
		// content is a bare heading.
		var content = frontmatter ? $"---\nname: {name}\ndescription: d\nmetadata:\n  version: 1.0.0\n  task-types: draft\n---\nWrite.\n" : "# Write\n";
		// Each resource is named a, so case b fails the name match; twice repeats the pair and
		// triggers the duplicate id check.
		var error = Assert.Throws<InvalidDataException>(() => WritingSkillCatalog.LoadResources(Enumerable.Repeat(("a", content), twice ? 2 : 1)));
		Assert.Contains(reason, error.Message);
	}
}
