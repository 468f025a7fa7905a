using System;

namespace Belretor.Domain;

/// <summary>
/// An author's public profile: the page on the public site that builds
/// their readership - who they are, where they are, what they have made.
/// </summary>
/// <remarks>
/// <para>
/// This is the workspace's own dated inheritance, restored. Before the
/// pipeline moved to Quarto the author's <c>about.qmd</c> rendered a
/// profile page; the hub then fell back to "book authors normally have
/// one" and kept only the name and bio. The vault already carries the
/// fuller <see cref="BookProjection.About"/> record, but only for the
/// author's own series, and its fields stop at
/// <c>display_name / email / bio</c>. This type adds the two a published
/// series page needs that the vault record has no home for -
/// <c>website</c> and a portrait - and keeps the three it does have, so
/// the action that deliberately leaves
/// <c>BookProjection.Author</c> name shaped does not have to fan the
/// construction back out again.
/// </para>
/// <para>
/// Two copies, on purpose. <c>BookProject.Author</c> (the type the
/// story.yaml contract binds) and <c>BookProjection.Author</c> (what
/// carries the byline through the session and the catalogue) are
/// different types, so the match between them is a convention. A bio or
/// portrait added only to the config record never reaches a published
/// series page - and that siteless path, the playtest's solo series, was
/// the hardest of the three to notice, because "publish" is missing
/// there outright.
/// </para>
/// </remarks>
/// <param name="DisplayName">The author's name. Blank falls back to the caller's choice.</param>
/// <param name="Bio">The author profile text shown on the public site. Blank means no profile page.</param>
/// <param name="Website">An external link the public author page shows. Blank means none.</param>
/// <param name="PortraitBytes">A portrait image, when one is held.</param>
/// <param name="PortraitContentType">The portrait's MIME type, when one is held.</param>
/// <param name="PortraitStorageKey">The portrait's Azure Blob name, when it is not held as bytes.</param>
public sealed record AuthorAbout(
    string DisplayName,
    string? Bio = null,
    string? Website = null,
    byte[]? PortraitBytes = null,
    string? PortraitContentType = null,
    string? PortraitStorageKey = null)
{
    /// <summary>
    /// A bio longer than this is a mistake worth catching before it is
    /// typeset into a byline: the field is prose, not a CV.
    /// </summary>
    public const int MaxBioLength = 4000;

    /// <summary>A generous ceiling on an external link; a URL is not prose.</summary>
    public const int MaxWebsiteLength = 400;

    /// <summary>A profile naming only the author, which is all any project owes.</summary>
    public static AuthorAbout FromName(string? name) =>
        new(string.IsNullOrWhiteSpace(name) ? "Author" : name.Trim());

    /// <summary>
    /// The name the public author page is titled and sorted under.
    /// </summary>
    public string Name => !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName.Trim() : "Author";

    /// <summary>
    /// True when there is a profile page to build: a bio. A name and a
    /// portrait alone are a credit, and crediting the author is what the
    /// byline already does - the page would say nothing it does not.
    /// </summary>
    public bool HasPage => !string.IsNullOrWhiteSpace(Bio);

    /// <summary>
    /// True when portrait bytes are held. A portrait without a bio still
    /// gets no page - there is nothing to put on one.
    /// </summary>
    public bool HasPortrait =>
        PortraitBytes is { Length: > 0 };

    /// <summary>
    /// True when any of this is worth writing down at all - a page or a
    /// link. A name alone has nowhere to live, because the byline already
    /// carries it and an empty file would say nothing.
    /// </summary>
    public bool HasProfile => HasPage || !string.IsNullOrWhiteSpace(Website);

    /// <summary>
    /// A bio trimmed to what the form keeps: blank is "no profile", not
    /// an empty string that looks like one but fails <see cref="HasPage"/>
    /// in some places and not others.
    /// </summary>
    public static string? NormaliseBio(string? bio)
    {
        var trimmed = (bio ?? "").Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }

    /// <summary>A website trimmed the same way, for the same reason.</summary>
    public static string? NormaliseWebsite(string? website)
    {
        var trimmed = (website ?? "").Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }

    /// <summary>
    /// The save-time shape check on the two fields the form owns: a
    /// bounded profile whose website is a link, not a sentence that
    /// begins with one.
    /// </summary>
    /// <returns>A message naming the mistake, or null when there is
    /// nothing to report.</returns>
    public static string? Validate(string? bio, string? website)
    {
        if ((bio ?? "").Trim().Length > MaxBioLength)
            return $"Keep the bio to {MaxBioLength} characters.";

        var link = (website ?? "").Trim();
        if (link.Length > MaxWebsiteLength)
            return $"Keep the website to {MaxWebsiteLength} characters.";
        if (link.Length == 0)
            return null;
        if (link.Contains(' ') || link.Contains('\n'))
            return "The website should be a single address, or leave it blank.";
        if (link.Contains("://", StringComparison.Ordinal) &&
            !link.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !link.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return "Use an http or https website, or leave it blank.";
        }
        return null;
    }

    /// <summary>
    /// A renderable link: a bare <c>example.com</c> is followed as
    /// <c>https://example.com</c>, because the field invites exactly
    /// that and a relative href on a byline would 404 on every series.
    /// </summary>
    public string Href
    {
        get
        {
            var link = (Website ?? "").Trim();
            if (link.Length == 0)
                return "";
            if (link.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                link.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return link;
            }
            return "https://" + link;
        }
    }
}
