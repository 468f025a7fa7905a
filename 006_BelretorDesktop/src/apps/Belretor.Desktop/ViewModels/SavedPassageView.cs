using Belretor.Core.Library;

namespace Belretor.Desktop.ViewModels;

/// <summary>A saved passage paired with a short, scannable excerpt.</summary>
public sealed record SavedPassageView(LocalSavedPassage SavedPassage)
{
    /// <summary>The first hundred characters of the passage text.</summary>
    public string Excerpt
    {
        get
        {
            var text = SavedPassage.BodyMarkdown.Trim();
            return text.Length <= 100 ? text : text[..100] + "…";
        }
    }

    /// <summary>The chapter or page the excerpt was saved from.</summary>
    public string Source => SavedPassage.SourceChapterTitle;

    /// <summary>The source and distinctive beginning for accessible search.</summary>
    public override string ToString() => $"{Source}: {Excerpt}";
}
