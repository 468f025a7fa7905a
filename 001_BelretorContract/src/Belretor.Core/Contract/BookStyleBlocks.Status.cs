namespace Belretor.Domain;

public static partial class BookStyleBlocks
{
    /// <summary>
    /// True when a block reads as a status cue: every letter a capital, at least
    /// three of them ("[LEVEL UP]", "SYSTEM: ONLINE").
    /// </summary>
    private static bool IsUpperStatus(string? text)
    {
        var letters = UnwrapEmph(text).Where(char.IsLetter).ToList();
        return letters.Count >= 3 && letters.All(char.IsUpper);
    }
}
