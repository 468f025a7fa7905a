namespace Belretor.Desktop.Spelling;

/// <summary>A word at [Start, End) of the checked text, as written there.</summary>
public sealed record SpellingIssue(int Start, int Length, string Word)
{
    public int End => Start + Length;
}
