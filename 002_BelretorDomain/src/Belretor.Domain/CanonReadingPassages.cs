namespace Belretor.Domain;

/// <summary>A reading passage and its start in current chapter body text (UTF-16 offsets).</summary>
public sealed record CanonReadPassage(int Start, string Body)
{
    public int End => Start + Body.Length;
}
