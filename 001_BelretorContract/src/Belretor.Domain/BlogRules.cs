using System.Text;
using System.Text.RegularExpressions;

namespace Belretor.Domain;

/// <summary>
/// Pure rules for the blog. No I/O here so every caller shares one notion of what a valid
/// slug, title and description is.
/// </summary>
public static partial class BlogRules
{
    public const int TitleMaxLength = 120;
    public const int SlugMaxLength = 80;
    public const int DescriptionMaxLength = 300;

    /// <summary>
    /// Minimum description length for publishing; search snippets are weak below it.
    /// </summary>
    public const int DescriptionPublishMinLength = 40;
    public const int BodyMaxLength = 100_000;
    public const int AltMaxLength = 200;
    public const int MaxImageBytes = 8 * 1024 * 1024;

    /// <summary>Tags are lowercase and short enough to read at a glance on a post header.</summary>
    public const int TagMaxLength = 32;
    public const int MaxTags = 8;
    public const int SearchQueryMaxLength = 80;

    /// <summary>
    /// One conversation turn with the writing assistant. A turn can carry pasted feedback the
    /// writer wants to act on.
    /// </summary>
    public const int AssistMessageMaxLength = 4000;

    /// <summary>
    /// The blog's root path. Relative, not an absolute URL.
    /// </summary>
    public const string IndexPath = "/blog";

    /// <summary>
    /// The public front door, as one value rather than a string retyped at every call site.
    /// Feeds and canonical links are absolute because they are read outside any browsing
    /// context, where a relative address resolves against nothing.
    /// </summary>
    public const string Origin = "https://belretor.example";

    /// <summary>The web address of one post. Relative — use <see cref="CanonicalUrl"/> where a page must be absolute.</summary>
    public static string PublicPath(string slug) => IndexPath + "/" + slug;

    public static string CanonicalUrl(string slug) => Origin + PublicPath(slug);

    /// <summary>
    /// The address an inline image is served from. Relative like <see cref="PublicPath"/>.
    /// </summary>
    public static string MediaPath(Guid imageId) => $"{IndexPath}/media/{imageId:D}";

    /// <summary>
    /// The markdown we write into the body when an image is inserted. Generated — never typed —
    /// so <see cref="MarkdownHref"/> and the renderer accept what the editor produced.
    /// </summary>
    public static string ImageMarkdown(string alt, Guid imageId) =>
        $"![{MarkdownHref.EscapeLabel(alt.Trim())}]({MediaPath(imageId)})";

    /// <summary>
    /// Words a slug must never take: they collide with routes this module already serves or
    /// reserves, and a collision would retarget links that have already been published.
    /// </summary>
    private static readonly HashSet<string> Reserved = new(StringComparer.Ordinal)
    {
        "media", "feed", "rss", "atom", "index", "new", "edit", "admin", "api", "tags", "socials"
    };

    /// <summary>
    /// The lookup is ordinal and case-sensitive; NormaliseSlug lowercases before asking.
    /// </summary>
    public static bool IsReserved(string slug) => Reserved.Contains(slug);

    public static string? NormaliseSlug(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        var s = value.Trim().ToLowerInvariant();
        var n = s.Length;
        // Length and reserved words are checked on the trimmed, lowercased form, so " Media " is
        // refused like "media".
        if (n < 2 || n > SlugMaxLength || IsReserved(s)) return null;
        if (!SlugPattern().IsMatch(s)) return null;

        return s;
    }

    /// <summary>
    /// Derive a slug from a title: lowercase letters and digits, with runs of anything else
    /// collapsed to one hyphen.
    /// </summary>
    public static string? Slugify(string? title)
    {
        if (string.IsNullOrWhiteSpace(title)) return null;

        var sb = new StringBuilder(title.Length);
        var gap = false;

        // Only ASCII letters and digits survive; anything else, accented letters included, is a
        // gap. So "Café au lait" becomes "caf-au-lait".
        foreach (var ch in title.Trim().ToLowerInvariant())
        {
            if (ch is >= 'a' and <= 'z' or >= '0' and <= '9')
            {
                // No hyphen is written while the builder is empty, so leading separators leave no
                // trace.
                if (gap && sb.Length > 0)
                {
                    // A hyphen is written only when a character can still follow it within
                    // SlugMaxLength.
                    if (sb.Length + 1 >= SlugMaxLength) break;
                    sb.Append('-');
                }
                gap = false;
                sb.Append(ch);
                if (sb.Length >= SlugMaxLength) break;
            }
            else
            {
                gap = true;
            }
        }

        // No trailing hyphen may survive the length cap.
        while (sb.Length > 0 && sb[^1] == '-') sb.Length--;

        // The cleaned text is still validated. "A!" (one character), "Admin" (reserved) or pure
        // punctuation all give null rather than a fallback slug.
        return NormaliseSlug(sb.ToString());
    }

    /// <summary>
    /// Validate a post's draft fields. Returns a browser-facing message for the first problem,
    /// or null when the fields are valid.
    /// </summary>
    public static string? Validate(string title, string slug, string? description, string? body, bool published)
    {
        // Checks run in a fixed order, and only the first failure is reported.
        if (string.IsNullOrWhiteSpace(title)) return "Title is required.";
        if (title.Trim().Length > TitleMaxLength) return $"Title must be {TitleMaxLength} characters or fewer.";

        // Only the normalised form is tested, so " My-Post " passes here although it is not
        // normalised itself. The message repeats SlugMaxLength and must change with it.
        if (NormaliseSlug(slug) is null)
            return "The address needs 2–80 characters: lowercase letters, numbers, and hyphens.";

        var description_ = description?.Trim() ?? "";
        if (description_.Length > DescriptionMaxLength)
            return $"Description must be {DescriptionMaxLength} characters or fewer.";

        if ((body?.Length ?? 0) > BodyMaxLength) return $"The article must be {BodyMaxLength} characters or fewer.";

        // Drafts skip the minimum description and the non-empty body checks.
        if (!published) return null;

        // Saving privately may happen before the writer has finished thinking about words;
        // publishing means strangers will read this, in a search-result snippet if nowhere else.
        if (description_.Length < DescriptionPublishMinLength)
            return $"Write a description of at least {DescriptionPublishMinLength} characters. Search results use it.";

        if (string.IsNullOrWhiteSpace(body)) return "Write the article before publishing.";

        return null;
    }

    /// <summary>
    /// Validate an inline image and its alternative text. The format is detected from the
    /// bytes, never from the client's content type.
    /// </summary>
    public static string? ValidateImage(byte[]? bytes, string? alt)
    {
        // Alt text is checked before the bytes, so its message comes first even when no file was
        // sent.
        if (string.IsNullOrWhiteSpace(alt))
            return "Describe the image. That text is what readers and search engines get if the picture does not load.";
        if (alt.Trim().Length > AltMaxLength) return $"Alternative text must be {AltMaxLength} characters or fewer.";

        if (bytes is null || bytes.Length == 0) return "Choose a JPEG, PNG, or WebP image.";
        // MaxImageBytes is 8 × 1024 × 1024 = 8,388,608 bytes. The message names that size and must
        // follow the constant.
        if (bytes.Length > MaxImageBytes) return "That image is larger than 8 MB.";
        if (CoverRules.DetectContentType(bytes, null, null) is null) return "Use a JPEG, PNG, or WebP.";

        return null;
    }

    /// <summary>The browser title for a post, matching the site's "X — Belretor" convention.</summary>
    public static string DocumentTitle(string title) => title.Trim() + " — Belretor";

    /// <summary>
    /// Normalise one tag to lowercase slug words. Returns null when the input cannot be a usable tag.
    /// </summary>
    public static string? NormaliseTag(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Tags go through Slugify, so "C# Tips" becomes "c-tips", and reserved words and single
        // characters cannot be tags. Longer tags are refused, not cut.
        var tag = Slugify(value);
        if (tag is null || tag.Length > TagMaxLength) return null;
        return tag;
    }

    /// <summary>A tag as a reader sees it.</summary>
    public static string TagLabel(string tag) => tag.Replace('-', ' ');

    /// <summary>
    /// Normalise and de-duplicate a writer's tag list. Returns a message for the first unusable
    /// tag or for too many tags, or null when the list is valid.
    /// </summary>
    public static string? TryNormaliseTags(IReadOnlyList<string>? tags, out IReadOnlyList<string> normalised)
    {
        // normalised stays empty unless the whole list passes. A null list is valid and yields no
        // tags.
        normalised = Array.Empty<string>();
        if (tags is null) return null;

        var result = new List<string>();
        foreach (var raw in tags)
        {
            // Blank entries are skipped, but any other unusable entry fails the whole list. The
            // message repeats TagMaxLength.
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var tag = NormaliseTag(raw);
            if (tag is null) return "Tags use 2–32 characters: letters, numbers, and hyphens.";
            // Duplicates are found after normalisation, so "Web Dev" and "web-dev" keep one tag.
            // MaxTags counts what remains.
            if (!result.Contains(tag)) result.Add(tag);
        }

        if (result.Count > MaxTags) return $"Use at most {MaxTags} tags.";

        normalised = result;
        return null;
    }

    /// <summary>
    /// Whether a post should appear for a search. Case-insensitive substring match across the
    /// title, description, body and tags. A query shorter than two characters matches everything.
    /// </summary>
    public static bool MatchesEssay(
        string title,
        string? description,
        string? body,
        IReadOnlyList<string> tags,
        string? query)
    {
        var q = query?.Trim() ?? "";
        if (q.Length < 2) return true;
        // Long queries are cut to SearchQueryMaxLength rather than refused.
        if (q.Length > SearchQueryMaxLength) q = q[..SearchQueryMaxLength];

        if (Contains(title, q) || Contains(description, q) || Contains(body, q)) return true;
        foreach (var tag in tags ?? [])
            if (Contains(tag, q) || Contains(TagLabel(tag), q)) return true;

        return false;
    }

    /// <summary>
    /// A null or empty field never matches.
    /// </summary>
    private static bool Contains(string? value, string needle) =>
        !string.IsNullOrEmpty(value) && value.Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs of letters and digits joined by single hyphens: no leading, trailing or doubled hyphen,
    /// so "a--b" fails.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9]+(?:-[a-z0-9]+)*$")]
    private static partial Regex SlugPattern();
}
