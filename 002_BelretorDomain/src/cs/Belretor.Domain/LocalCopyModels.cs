namespace Belretor.Domain;

/// <summary>Chapter record inside a local copy.</summary>
public sealed record LocalCopyChapter(
    int SortOrder,
    string Title,
    string BodyMarkdown,
    int? Number = null,
    string Kind = "numbered");

public sealed record LocalCopyAsset(string RelativePath, byte[] Bytes);
