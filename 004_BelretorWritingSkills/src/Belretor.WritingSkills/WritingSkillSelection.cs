using System.Text;

namespace Belretor.WritingSkills;

/// <summary>
/// Selects skills and formats explicit guidance blocks with a pure deterministic budget.
/// </summary>
public static class WritingSkillSelection
{
	/// <summary>
	/// Selects all skills whose task-type set includes the task, or exactly the explicit IDs in case-sensitive ID order.
	/// </summary>
	/// <exception cref="ArgumentException">An explicit ID is null or unknown.</exception>
	public static IReadOnlyList<WritingSkill> Select(IReadOnlyList<WritingSkill> catalog, string taskType, IEnumerable<string>? explicitIds = null)
	{
		ArgumentNullException.ThrowIfNull(catalog);
		var ordered = OrderUnique(catalog);
		if (explicitIds is not null)
		{
			var ids = explicitIds.ToHashSet(StringComparer.Ordinal);
			var available = ordered.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
			var unknown = ids.Where(id => id is null || !available.Contains(id)).Order(StringComparer.Ordinal).ToArray();
			if (unknown.Length > 0) throw new ArgumentException($"Unknown writing skill IDs: {string.Join(", ", unknown.Select(id => id ?? "<null>"))}.", nameof(explicitIds));
			return Array.AsReadOnly(ordered.Where(s => ids.Contains(s.Id)).ToArray());
		}
		ArgumentException.ThrowIfNullOrWhiteSpace(taskType);
		return Array.AsReadOnly(ordered.Where(s => s.TaskTypes.Contains(taskType, StringComparer.Ordinal)).ToArray());
	}

	/// <summary>
	/// Builds guidance deterministically and fails rather than silently truncating instructions.
	/// </summary>
	public static string BuildGuidance(IReadOnlyList<WritingSkill> selected, int maxCharacters = 16_000)
	{
		ArgumentNullException.ThrowIfNull(selected);
		ArgumentOutOfRangeException.ThrowIfNegative(maxCharacters);
		var result = new StringBuilder();
		foreach (var skill in OrderUnique(selected))
		{
			var header = $"## Writing skill: {skill.Id} (version {skill.Version})\n";
			if ((long)result.Length + header.Length + skill.Instructions.Length + 1 > maxCharacters) throw new ArgumentException($"Selected writing skills exceed the {maxCharacters}-character guidance budget. Select fewer skills or increase the budget; no instructions were truncated.", nameof(maxCharacters));
			result.Append(header).Append(skill.Instructions).Append('\n');
		}
		return result.ToString();
	}

	private static WritingSkill[] OrderUnique(IReadOnlyList<WritingSkill> skills)
	{
		if (skills.Any(s => s is null) || skills.Select(s => s.Id).Distinct(StringComparer.Ordinal).Count() != skills.Count) throw new ArgumentException("Writing skills must have unique IDs and cannot contain null entries.", nameof(skills));
		return skills.OrderBy(s => s.Id, StringComparer.Ordinal).ToArray();
	}
}
