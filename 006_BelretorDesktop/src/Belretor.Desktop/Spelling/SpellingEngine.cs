using System.Collections.Concurrent;
using System.Text;
using WeCantSpell.Hunspell;

namespace Belretor.Desktop.Spelling;

/// <summary>Hunspell checking and suggestions over Debian's hunspell-en-gb and hunspell-en-us dictionaries.</summary>
public sealed class SpellingEngine
{
    /// <summary>Where the hunspell-en-gb and hunspell-en-us packages put their .aff and .dic files.</summary>
    public const string DictionaryFolder = "/usr/share/hunspell";

    public static IReadOnlyList<string> Languages { get; } = ["en-GB", "en-US"];

    // Loading a dictionary takes a fraction of a second; every engine shares each one once loaded.
    private static readonly ConcurrentDictionary<string, Lazy<WordList>> dictionaries = new();

    /// <summary>Case-folds and drops hidden zero-width formatting, so one word has one key.</summary>
    public static string Normalise(string word) => Clean(word).Replace('\u2019', '\'').ToLowerInvariant();

    public bool Check(string language, string word) => Dictionary(language).Check(Clean(word));

    public IReadOnlyList<string> Suggest(string language, string word) => Dictionary(language).Suggest(Clean(word)).ToArray();

    private static string Clean(string word) =>
        string.Concat(word.Where(c => !SpellingTokeniser.IsHidden(c))).Normalize(NormalizationForm.FormC);

    private static WordList Dictionary(string language)
    {
        if (!Languages.Contains(language)) throw new ArgumentException("Choose British or US English for spelling.", nameof(language));
        return dictionaries.GetOrAdd(language, key => new Lazy<WordList>(() =>
        {
            var path = Path.Combine(DictionaryFolder, key.Replace('-', '_'));
            return WordList.CreateFromFiles(path + ".dic", path + ".aff");
        })).Value;
    }
}
