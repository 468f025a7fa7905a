namespace Belretor.Domain;

/// <summary>Block kinds persisted in `chapter_blocks`.</summary>
public enum PackBlockKind
{
    Paragraph = 0,
    Heading = 1,
    SceneBreak = 2,
    List = 3,
    Quote = 4,
}
