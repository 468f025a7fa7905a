using System.Globalization;
using System.Text;
using Belretor.Core.Library;
using Belretor.Domain;

namespace Belretor.Desktop.Editing;

/// The live Bible-reference recogniser, driven by <see cref="EditorOptions.Enhanced"/>.
///
/// With the option off it names nothing at all. With it on, the title and
/// aliases of every Bible entry of an included type become marks — but only
/// terms that name exactly one entry, because a word shared by two entries
/// names one of them only if someone chose it, and underlining the choosing
/// away would be worse than not checking.
public sealed class ReferenceMentions
{
	private readonly Dictionary<char, (string Term, LocalBibleEntry Entry)[]> terms;

	public ReferenceMentions(IEnumerable<LocalBibleEntry> entries, EditorOptions options)
	{
		if (!options.Enhanced)
		{
			terms = new Dictionary<char, (string, LocalBibleEntry)[]>();
			return;
		}

		var sheets = entries.ToDictionary(e => e.Id);
		terms = BibleMentionRules.Terms(sheets.Values.Select(e => new BibleMentionEntry(e.Id, e.EntryType, e.Title, e.BodyMarkdown, e.Aliases)))
			.GroupBy(t => t.Text, StringComparer.Ordinal)
			.Where(group => group.Select(t => t.EntryId).Distinct().Count() == 1)
			.Select(group => group.First())
			.Where(t => options.Includes(t.EntryType))
			.Select(t => (t.Text, sheets[t.EntryId]))
			.GroupBy(t => t.Text[0])
			.ToDictionary(g => g.Key, g => g.OrderByDescending(t => t.Text.Length).ToArray());
	}

	public IReadOnlyList<ReferenceMention> Find(string text)
	{
		if (terms.Count == 0 || text.Length == 0)
			return [];

		var found = new List<ReferenceMention>();
		for (var i = 0; i < text.Length; i++)
		{
			if (i > 0 && WordCharacter(text, i - 1))
				continue;
			if (!terms.TryGetValue(text[i], out var candidates))
				continue;
			foreach (var (term, entry) in candidates)
			{
				var end = i + term.Length;
				if (end > text.Length || !text.AsSpan(i, term.Length).SequenceEqual(term.AsSpan()))
					continue;
				if (end < text.Length && WordCharacter(text, end))
					continue;
				found.Add(new ReferenceMention(entry, i, term.Length));
				i = end - 1;
				break;
			}
		}
		return found;
	}

	internal static bool WordCharacter(string text, int offset)
	{
		if (text[offset] == '_')
			return true;
		// A character outside the basic plane is read from its first half.
		if (char.IsLowSurrogate(text[offset]) && offset > 0)
			offset--;
		return Rune.TryGetRuneAt(text, offset, out var rune)
			&& Rune.IsLetterOrDigit(rune)
			|| Rune.TryGetRuneAt(text, offset, out var m) && Rune.GetUnicodeCategory(m) is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark;
	}
}
