namespace Belretor.Domain;

/// <summary>Public blog resolve kind for <c>/belretor/:owner/:slug</c>.</summary>
public static class BlogPublicKinds
{
    public const string Post = "post";
    public const string Redirect = "redirect";
    public const string Missing = "missing";
}
