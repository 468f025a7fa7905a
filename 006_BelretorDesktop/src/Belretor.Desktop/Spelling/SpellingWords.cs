/*
 * Keeps a personal word list as a sorted JSON array on disk. The constructor loads the list and
 * checks it with Validate. Add, Import and Remove each build a candidate array, and Validate
 * trims, normalises, checks, de-duplicates and sorts it. Save then writes the array atomically,
 * swaps it in and raises Changed. If loading failed, LoadError makes every later save throw, so
 * the unreadable file is kept rather than overwritten.
 */
using System.Text;
using System.Text.Json;

namespace Belretor.Desktop.Spelling;

/// <summary>Device-local personal dictionary. Stores only normalised safe single words.</summary>
public sealed class SpellingWords
{
	public const int MaxImportBytes = 1_048_576;
	public const int MaxWords = 10_000;
	private readonly string? path;
	public static string DefaultPath => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belretor", "desktop-spelling.json");
	private string[] words = [];
	public IReadOnlyList<string> Words => words;
	const int MaxStoredBytes = 3_880_002;
	public string? LoadError { get; }
	public SpellingWords(string? path = null)
	{
		this.path = path;
		if (path is null || !File.Exists(path)) return;
		try
		{
			// Oversized files are rejected before their contents are read.
			if (new FileInfo(path).Length > MaxStoredBytes) throw new InvalidDataException();
			words = Validate(JsonSerializer.Deserialize<string[]>(File.ReadAllText(path))
				?? throw new InvalidDataException());
		}
		catch (Exception exception) when (
			exception is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or ArgumentException)
		{
			LoadError = "Your personal dictionary could not be read. Keep a copy of desktop-spelling.json, then rename or repair it before adding words.";
			// Preserve the copy and stay empty until the user deliberately repairs it.
		}
	}
	public event Action? Changed;

	/// <summary>Case-folds and collapses hidden zero-width formatting.</summary>
	public static string Key(string word) => SpellingEngine.Normalise(word.Trim());

	/// <summary>A user import is a newline list of canonical safe words.</summary>
	public static bool IsWord(string word)
	{
		int length = word.Length;
		// A word has 1 to 64 UTF-16 characters, contains no whitespace or control characters and
		// starts with a letter.
		if (length == 0 || length > 64 || word.Any(char.IsWhiteSpace) || word.Any(char.IsControl)
			|| !Rune.TryGetRuneAt(word, 0, out Rune first) || !Rune.IsLetter(first)) return false;
		// The tokeniser must find exactly one token covering the whole string. Anything it splits
		// or shortens is rejected.
		IReadOnlyList<SpellingIssue> tokens = SpellingTokeniser.Tokens(word);
		return tokens.Count == 1 && tokens[0].Start == 0 && tokens[0].Length == word.Length;
	}
	public void Add(string word)
	{
		string next = word.Trim().Normalize(NormalizationForm.FormC);
		if (!IsWord(next)) throw new ArgumentException("Enter one word, up to 64 characters.");
		Save(Validate([.. words, next]));
	}
	/// <summary>
	/// Every stored spelling whose key matches is removed.
	/// </summary>
	public void Remove(string word) => Save(words.Where(w => !string.Equals(Key(w), Key(word),
		StringComparison.OrdinalIgnoreCase)).ToArray());
	public void Import(string text)
	{
		// The size limit counts UTF-8 bytes, not characters.
		if (Encoding.UTF8.GetByteCount(text) > MaxImportBytes)
			throw new ArgumentException("Choose a word list smaller than 1 MB.");
		// This strips a leading byte order mark and keeps one word per non-blank line. One invalid
		// line throws before Save, so nothing from the import is kept.
		Save(Validate([.. words, .. text.TrimStart('\uFEFF').Split(['\r','\n'], StringSplitOptions.RemoveEmptyEntries)
			.Where(w => !string.IsNullOrWhiteSpace(w))]));
	}
	/// <summary>
	/// The output is one word per line, which Import accepts back.
	/// </summary>
	public string Export() => string.Join('\n', words) + (words.Length == 0 ? "" : "\n");
	private static string[] Validate(IEnumerable<string> values)
	{
		var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (string raw in values)
		{
			if (raw is null) throw new ArgumentException("The word list contains an invalid entry.");
			string word = raw.Trim().Normalize(NormalizationForm.FormC);
			if (!IsWord(word)) throw new ArgumentException("Enter one word, up to 64 characters.");
			// The first spelling for each key wins, so existing words outrank imported variants.
			// Duplicates do not count towards the limit, and the 10,001st distinct key throws.
			seen.TryAdd(Key(word), word);
			if (seen.Count > MaxWords) throw new ArgumentException("Your dictionary can contain up to 10,000 words.");
		}
		// Because the order is stable, Save can detect a no-op through plain sequence comparison.
		return [.. seen.Values.OrderBy(w => w, StringComparer.OrdinalIgnoreCase)];
	}
	private void Save(string[] next)
	{
		if (LoadError is not null) throw new InvalidOperationException(LoadError);
		// An identical list writes nothing and raises no Changed event.
		if (next.SequenceEqual(words)) return;
		if (path is not null)
		{
			string directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
			Directory.CreateDirectory(directory);
			string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
			try { File.WriteAllText(temporary, JsonSerializer.Serialize(next)); File.Move(temporary, path, true); }
			finally { if (File.Exists(temporary)) File.Delete(temporary); }
		}
		// The list is replaced and listeners are notified only after any file write has succeeded.
		words = next;
		Changed?.Invoke();
	}
}
