/*
 * Builds a vertical break between chapters: a one-pixel rule above a centred, wrapping title, both
 * coloured from theme resources looked up dynamically. The title text and the panel's
 * accessibility name are set together, so they stay in step.
 */
namespace Belretor.Desktop.Views;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

/// <summary>Separates chapters with a thin rule and the chapter's title.</summary>
public sealed class ChapterBreakView : StackPanel
{
    /// <summary>
    /// Kept so that ChapterTitle and SetTitle can read and replace the text after construction.
    /// </summary>
    private readonly TextBlock title;

    public ChapterBreakView(Guid chapterId, string chapterTitle)
    {
        ChapterId = chapterId;
        Spacing = 22;
        Margin = new(0, 72, 0, 48);
        HorizontalAlignment = HorizontalAlignment.Stretch;
        var rule = new Border { Height = 1, Margin = new(72, 0), HorizontalAlignment = HorizontalAlignment.Stretch };
        // A dynamic resource binding re-applies the colour whenever the "Rule" resource changes,
        // for example on a theme switch.
        rule.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Rule"));
        title = new() { Text = chapterTitle, FontFamily = new("Georgia"), FontSize = 25, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
        title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Ink"));
        AutomationProperties.SetName(this, chapterTitle);
        Children.Add(rule);
        Children.Add(title);
    }

    public Guid ChapterId { get; }
    /// <summary>
    /// Falls back to an empty string when the text block's Text is null.
    /// </summary>
    public string ChapterTitle => title.Text ?? "";

    public void SetTitle(string chapterTitle)
    {
        title.Text = chapterTitle;
        // Without this, assistive tools would keep announcing the old title.
        AutomationProperties.SetName(this, chapterTitle);
    }
}
