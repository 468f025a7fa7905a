using Belretor.Core.Library;
using Belretor.Domain;

namespace Belretor.Desktop.Editing;

/// A single Bible reference found in the text: the entry it names and where
/// its text lies.
public sealed record ReferenceMention(LocalBibleEntry Entry, int Start, int Length);

/// Backwards resolution: given a position, find the Bible entry (if any) whose
/// title or aliases the text there spells.
///
/// <para>The answer is deliberately partial. Any entry whose full name the
/// position falls inside counts, so pausing on the last word of a two-word name
/// reports that entry too. Where several names genuinely overlap, the longest
/// one at the offset wins, because that is the name the writer typed.
/// The forward pass, <see cref="ReferenceMentions.Find"/>, is stricter.</para>
///
/// <para>The word-boundary decision is shared with that forward pass, so the
/// two directions cannot drift into disagreeing about where a word ends.</para>
public sealed class ReferenceLookup
{
	private readonly Dictionary<char, (string Term, LocalBibleEntry Entry)[]> terms;
	private readonly int longest;

	public ReferenceLookup(IEnumerable<LocalBibleEntry> entries)
	{
		var flat = entries.Where(e => e.EntryType is "character" or "place" or "lore")
			.SelectMany(e => BibleMentionRules.Terms([new BibleMentionEntry(e.Id, e.EntryType, e.Title, e.BodyMarkdown, e.Aliases)])
				.Select(term => (term.Text, e)))
			.ToArray();

		longest = flat.Select(t => t.Text.Length).DefaultIfEmpty(0).Max();
		terms = flat.GroupBy(t => t.Text[0])
			.ToDictionary(g => g.Key, g => g.OrderByDescending(t => t.Text.Length).ToArray());
	}

	/// The longest references whose text covers <paramref name="offset"/>,
	/// one per entry, in title order. Empty when the position names nothing —
	/// anywhere the text spells no Bible term.
	public IReadOnlyList<ReferenceMention> FindAtOffset(string line, int offset)
	{
		if (offset < 0 || offset >= line.Length)
			return [];

		var found = new List<ReferenceMention>();
		for (var start = Math.Max(0, offset - longest + 1); start <= offset; start++)
		{
			if (start > 0 && ReferenceMentions.WordCharacter(line, start - 1))
				continue;
			if (!terms.TryGetValue(line[start], out var candidates))
				continue;
			foreach (var (term, entry) in candidates)
			{
				var end = start + term.Length;
				if (end <= offset || end > line.Length)
					continue;
				if (end < line.Length && ReferenceMentions.WordCharacter(line, end))
					continue;
				if (line.AsSpan(start, term.Length).SequenceEqual(term.AsSpan()))
					found.Add(new ReferenceMention(entry, start, term.Length));
			}
		}

		if (found.Count == 0)
			return [];
		// Only the longest names at the offset; entries sharing that name all
		// count, once each, in title order.
		var length = found.Max(h => h.Length);
		return found.Where(h => h.Length == length)
			.DistinctBy(h => h.Entry.Id)
			.OrderBy(h => h.Entry.Title, StringComparer.CurrentCultureIgnoreCase)
			.ToArray();
	}
}
