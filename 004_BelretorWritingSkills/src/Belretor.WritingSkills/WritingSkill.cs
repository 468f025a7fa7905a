namespace Belretor.WritingSkills;

/// <summary>
/// Represents one immutable, prompt-only writing strategy.
/// </summary>
/// <param name="Id">Lowercase identifier that must match the containing directory.</param>
/// <param name="Name">Display name from frontmatter.</param>
/// <param name="Description">One-line selection description from frontmatter.</param>
/// <param name="Version">Numeric writing-skill version.</param>
/// <param name="ContentHash">Lowercase SHA-256 hash of SKILL.md.</param>
/// <param name="Instructions">Markdown method body without the frontmatter.</param>
/// <param name="TaskTypes">Simple suitability labels in source order.</param>
public sealed record WritingSkill(
	string Id,
	string Name,
	string Description,
	string Version,
	string ContentHash,
	string Instructions,
	IReadOnlyList<string> TaskTypes)
{
	/// <summary>
	/// Gets the conventional H1 heading when present, otherwise the metadata name.
	/// </summary>
	public string DisplayName => Instructions.Split('\n').FirstOrDefault(line => line.StartsWith("# ", StringComparison.Ordinal))?.Substring(2).Trim() ?? Name;

	/// <summary>
	/// Returns the display name.
	/// </summary>
	public override string ToString() => DisplayName;
}
