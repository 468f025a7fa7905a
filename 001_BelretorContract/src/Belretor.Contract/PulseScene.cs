namespace Belretor.Domain;

/// <summary>One scene span with its word offset, word count, start character and text.</summary>
public sealed record PulseScene(
    int OffsetWords,
    int WordCount,
    int StartChar,
    string Body);
