/*
 * Reads the assembly's embedded SKILL.md resources and turns each one into a validated
 * WritingSkill. LoadBundled picks the resources under Skills/ and passes their directory IDs and
 * text to LoadResources. LoadResources checks a small frontmatter subset line by line, keeps the
 * text after the closing delimiter as instructions, and stores a hash of the whole file. It then
 * returns the skills sorted by ordinal ID. Any error throws InvalidDataException instead of
 * skipping the resource.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Belretor.WritingSkills;

/// <summary>
/// Loads prompt-only writing skills from Belretor.WritingSkills catalogue resources.
/// </summary>
public static partial class WritingSkillCatalog
{
	/// <summary>
	/// Loads the producer-owned bundled catalogue in case-sensitive ID order.
	/// </summary>
	public static IReadOnlyList<WritingSkill> LoadBundled()
	{
		var assembly = typeof(WritingSkillCatalog).Assembly;
		return LoadResources(assembly.GetManifestResourceNames()
			.Where(name => name.StartsWith("Skills/", StringComparison.Ordinal) && name.EndsWith("/SKILL.md", StringComparison.Ordinal))
			.Select(name =>
			{
				using var stream = new StreamReader(assembly.GetManifestResourceStream(name)!, Encoding.UTF8);
				// The slice drops the 7-character prefix and the 9-character suffix, so
				// "Skills/clear-prose/SKILL.md" yields the ID "clear-prose".
				return (name[7..^9], stream.ReadToEnd());
			}));
	}

	/// <summary>
	/// Parses the supported single-source writing-skill frontmatter subset.
	/// </summary>
	/// <param name="resources">Directory ID and UTF-8 SKILL.md content tuples with LF or CRLF line endings.</param>
	/// <exception cref="InvalidDataException">The catalogue, path, format, metadata, version, task types, or instructions are invalid.</exception>
	internal static IReadOnlyList<WritingSkill> LoadResources(IEnumerable<(string Id, string Content)> resources)
	{
		var skills = new List<WritingSkill>();
		// Catches repeated IDs across resources using case-sensitive comparison.
		var ids = new HashSet<string>(StringComparer.Ordinal);
		foreach (var (id, content) in resources)
		{
			if (!IsIdentifier(id) || !ids.Add(id)) throw new InvalidDataException($"Invalid or duplicate writing skill ID '{id}'.");
			var offset = 0;
			string ReadLine()
			{
				var next = content.IndexOf('\n', offset);
				if (next < 0) next = content.Length;
				var value = content[offset..next].TrimEnd('\r');
				// When no newline remains, offset stops at content.Length, which ends the loop
				// below.
				offset = next < content.Length ? next + 1 : next;
				return value;
			}
			void Fail(string reason) => throw new InvalidDataException($"Writing skill '{id}': {reason}");

			if (ReadLine() != "---") Fail("Missing frontmatter opening delimiter.");
			var metadata = new Dictionary<string, string>(StringComparer.Ordinal);
			var insideMetadata = false;
			var closedFrontmatter = false;
			while (offset < content.Length)
			{
				var line = ReadLine();
				if (line == "---") { closedFrontmatter = true; break; }
				// A second "metadata:" line has no ": ", so it fails the separator check.
				if (line == "metadata:" && !insideMetadata) { insideMetadata = true; continue; }
				var separator = line.IndexOf(": ", StringComparison.Ordinal);
				if (separator < 1) Fail("Expected a single-line metadata field.");
				var key = line[..separator];
				if (insideMetadata)
				{
					// Metadata keys must be indented by two spaces, so after "metadata:" a
					// top-level key fails here. This means the block must come last.
					if (key != "  version" && key != "  task-types") Fail("Unsupported metadata field.");
					key = key.TrimStart();
				}
				else if (key != "name" && key != "description") Fail("Unsupported frontmatter field.");
				var value = line[(separator + 2)..].Trim();
				// A quoted value must close with the same quote and contain none inside: 'a'
				// becomes a, while 'a'b' fails.
				if (value.Length > 0 && (value[0] == '\'' || value[0] == '"') &&
					(value.Length < 2 || value[^1] != value[0] || value[1..^1].Contains(value[0]))) Fail("Quoted scalars must close and cannot contain escaped quotes.");
				if (value.Length > 0 && (value[0] == '\'' || value[0] == '"')) value = value[1..^1];
				if (string.IsNullOrWhiteSpace(value) || value.IndexOfAny(['\\', '#', '&', '*', '!', '|', '>', '[', ']', '{', '}', ':']) >= 0) Fail("Expected a non-empty plain scalar without YAML syntax or escapes.");
				if (!metadata.TryAdd(key, value)) Fail($"Duplicate metadata field '{key}'.");
			}
			// Keys are limited to four names and duplicates throw, so a count of exactly four
			// means each key appears once. The version must look like 1.2.3.
			if (!closedFrontmatter || metadata.Count != 4 || !metadata.TryGetValue("name", out var name) || name != id ||
				!metadata.ContainsKey("description") || !metadata.TryGetValue("version", out var version) || !VersionPattern().IsMatch(version) || !metadata.ContainsKey("task-types")) Fail("Expected matching name, description, numeric major.minor.patch version and task-types.");
			var taskTypes = metadata["task-types"].Split(',').Select(s => s.Trim()).ToArray();
			if (taskTypes.Any(t => !IsIdentifier(t)) || taskTypes.Distinct(StringComparer.Ordinal).Count() != taskTypes.Length) Fail("Task types must be unique lowercase identifiers separated by commas.");
			var instructions = content[offset..];
			if (string.IsNullOrWhiteSpace(instructions)) Fail("Missing skill instructions.");

			skills.Add(new(
				id,
				metadata["name"],
				metadata["description"],
				metadata["version"],
				Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))).ToLowerInvariant(),
				instructions,
				Array.AsReadOnly(taskTypes)));
		}
		// An empty catalogue is an error, and the skills are returned in ordinal ID order.
		return skills.Count == 0 ? throw new InvalidDataException("The writing skill catalogue is empty.") : Array.AsReadOnly(skills.OrderBy(s => s.Id, StringComparer.Ordinal).ToArray());
	}

	/// <summary>
	/// Accepts up to 64 characters of lowercase letters or digits in segments joined by single
	/// hyphens, such as "plain-language". It rejects "-a" and "a--b".
	/// </summary>
	private static bool IsIdentifier(string value) => value.Length <= 64 && IdentifierPattern().IsMatch(value);

	[GeneratedRegex("\\A[0-9]+\\.[0-9]+\\.[0-9]+\\z", RegexOptions.CultureInvariant)]
	private static partial Regex VersionPattern();

	[GeneratedRegex("\\A[a-z0-9]+(?:-[a-z0-9]+)*\\z", RegexOptions.CultureInvariant)]
	private static partial Regex IdentifierPattern();
}
