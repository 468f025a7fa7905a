/*
 * Builds the control trees for two list item templates, search hits and revisions, in code rather
 * than markup. Each method returns a new StackPanel whose text blocks bind by property name to the
 * item set as their data context, so one tree serves any object that exposes those names.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Belretor.AgentTools;
using Belretor.Desktop.Localization;
using Belretor.Desktop.ViewModels;
using Belretor.Domain;
using Belretor.Persistence.Sqlite;
using Belretor.Desktop.Diagnostics;
using AvaloniaEdit;
using AvaloniaEdit.Highlighting;

namespace Belretor.Desktop;

public partial class MainWindow : Window
{
    private static Control BuildSearchHitTemplate()
    {
        // With a line height of 23, the height cap of 92 shows at most four wrapped lines of the
        // excerpt, and trimming ends the cut text with an ellipsis.
        var excerpt = new TextBlock
        {
            FontFamily = new FontFamily("Georgia"),
            FontSize = 15,
            LineHeight = 23,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 92,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // The property name is looked up by reflection at runtime, so renaming the property is not
        // caught at compile time.
        excerpt.Bind(TextBlock.TextProperty, new ReflectionBinding("Excerpt"));

        var source = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        source.Bind(TextBlock.TextProperty, new ReflectionBinding("Source"));
        source.Classes.Add("muted");

        var panel = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(0, 3, 0, 3)
        };
        panel.Children.Add(excerpt);
        panel.Children.Add(source);
        return panel;
    }

    private static Control BuildRevisionTemplate()
    {
        var created = new TextBlock();
        // The same converter instance serves both bindings in this template, and only the
        // parameter, "date" here and "revision" below, differs between them.
        created.Bind(TextBlock.TextProperty, new ReflectionBinding("CreatedAt")
        {
            Converter = LocalizedValueConverter.Instance,
            ConverterParameter = "date"
        });

        var source = new TextBlock
        {
            FontSize = 11
        };
        source.Bind(TextBlock.TextProperty, new ReflectionBinding("Source")
        {
            Converter = LocalizedValueConverter.Instance,
            ConverterParameter = "revision"
        });
        source.Classes.Add("muted");

        var panel = new StackPanel
        {
            Spacing = 5
        };
        panel.Children.Add(created);
        panel.Children.Add(source);
        return panel;
    }
}
