using System.Text.RegularExpressions;

namespace Belretor.Domain;

/// <summary>
/// <para>ASCII filename/latent slug derivation shared by EPUB export and publisher-pack scenes.</para>
/// <para>ASCII only because on-disk names keep a plain slug. Unicode-aware slugging lives in
/// <c>StoryTitle.Slug</c> in the website project.</para>
/// </summary>
public static partial class FileSlug
{
    /// <summary>
    /// Any run of characters outside a-z and 0-9 becomes one dash, and edge dashes are trimmed, so
    /// "  Hello, World! " gives "hello-world". Text with no ASCII letters or digits gives
    /// "untitled".
    /// </summary>
    public static string From(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "untitled";
        }

        var lower = value.Trim().ToLowerInvariant();
        lower = UnsafeChars().Replace(lower, "-");
        lower = CollapseDashes().Replace(lower, "-").Trim('-');
        return string.IsNullOrEmpty(lower) ? "untitled" : lower;
    }

    [GeneratedRegex("[^a-z0-9]+")]
    private static partial Regex UnsafeChars();

    [GeneratedRegex("-+")]
    private static partial Regex CollapseDashes();
}
