/*
 * Records that carry an imported book: its title, its chapters, an optional series and an optional
 * source file. Constants set size limits, and the publishing fonts and images default to empty
 * arrays.
 */
namespace Belretor.Core.Library;

public sealed record LocalBookImport(string Title,IReadOnlyList<LocalImportedChapter> Chapters,Guid? SeriesId=null,LocalImportSource? Source=null){public const int MaximumTitleCharacters=500;public const int MaximumChapters=200;public const int MaximumManuscriptBytes=80*1024*1024;public const int MaximumSourceBytes=20*1024*1024;public LocalPublishingSettings? PublishingSettings{get;init;}public IReadOnlyList<LocalPublishingFont> PublishingFonts{get;init;} = Array.Empty<LocalPublishingFont>();public IReadOnlyList<LocalPublishingImage> PublishingImages{get;init;} = Array.Empty<LocalPublishingImage>();}
/// <summary>
/// Kind defaults to "chapter", and Number stays null unless it is set.
/// </summary>
public sealed record LocalImportedChapter(string Title,string BodyMarkdown){public int? Number{get;init;}public string Kind{get;init;}="chapter";}
public sealed record LocalImportSource(string FileName,byte[] Bytes);
