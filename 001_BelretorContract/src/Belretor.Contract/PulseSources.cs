namespace Belretor.Domain;

/// <summary>
/// Where a Pulse reading came from.
/// </summary>
public static class PulseSources
{
    public const string Author = "author";
    public const string Grok = "grok";

    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Author,
        Grok,
    };

    public static bool IsValid(string? value) =>
        !string.IsNullOrWhiteSpace(value) && All.Contains(value);

    /// <summary>Anything other than <c>grok</c> becomes <c>author</c>.</summary>
    public static string Normalise(string? value) =>
        value is Grok ? Grok : Author;
}
