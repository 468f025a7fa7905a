/*
 * Builds Avalonia styling objects in code for the selection chat view, with each factory call
 * returning a new instance. The expander theme stacks a toggle above a content presenter, and the
 * toggle's checked state is tied to the expander's IsExpanded so clicking it opens and closes the
 * content. The header template puts a chevron and the content in a bordered two-column grid and
 * registers the chevron by name. The item templates bind text to Name, Title or Details on
 * whatever item they are given, and one factory returns a brush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace Belretor.Desktop.Views;

public partial class SelectionChatView : Avalonia.Controls.UserControl
{
    /// <summary>
    ///     Expander theme: left aligned, a disclosure toggle showing the header,
    ///     and the content shown below it only while expanded.
    /// </summary>
    internal static ControlTheme CreateDisclosureExpanderTheme()
    {
        var theme = new ControlTheme(typeof(Expander));
        theme.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty,
            new FuncControlTemplate<Expander>((_, _) =>
            {
                var panel = new StackPanel();

                var toggle = new ToggleButton();
                // The class gives styles a selector for the toggle, since it sets no look of its
                // own here.
                toggle.Classes.Add("chatDisclosureToggle");
                // Two-way so a click writes back into the expander's IsExpanded, and setting
                // IsExpanded elsewhere updates the toggle's checked state.
                toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsExpanded")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
                    Mode = BindingMode.TwoWay
                });
                // The expander's Header becomes the toggle's content, so the header is the
                // clickable part.
                toggle.Bind(ContentControl.ContentProperty,
                    new TemplateBinding(HeaderedContentControl.HeaderProperty));
                panel.Children.Add(toggle);

                var presenter = new ContentPresenter();
                // Collapsing only hides the presenter; the content stays in the tree and keeps its
                // state while hidden.
                presenter.Bind(Visual.IsVisibleProperty, new TemplateBinding(Expander.IsExpandedProperty));
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                // Template priority lets a local value on the presenter replace this spacing.
                presenter.SetValue(Layoutable.MarginProperty, new Thickness(0, 6, 0, 4), BindingPriority.Template);
                panel.Children.Add(presenter);

                return panel;
            })));
        return theme;
    }

    /// <summary>
    ///     Bordered header template: a chevron followed by the content.
    /// </summary>
    internal static IControlTemplate CreateChevronHeaderTemplate()
    {
        // The scope parameter is the template's name scope, used below for the chevron.
        return new FuncControlTemplate((_, scope) =>
        {
            var border = new Border();
            border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1), BindingPriority.Template);
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4), BindingPriority.Template);
            border.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

            // The Auto column takes the chevron's width and the star column gives the content all
            // remaining space.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(1, GridUnitType.Star)
                }
            };
            grid.SetValue(Grid.ColumnSpacingProperty, 7d, BindingPriority.Template);
            border.Child = grid;

            // Registering the same name in the scope lets the chevron be found by name from the
            // templated control, not just through the visual tree.
            var chevron = new TextBlock { Name = "Chevron" };
            scope.Register("Chevron", chevron);
            chevron.SetValue(TextBlock.TextProperty, "›", BindingPriority.Template);
            chevron.SetValue(TextBlock.FontSizeProperty, 16d, BindingPriority.Template);
            chevron.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            grid.Children.Add(chevron);

            var presenter = new ContentPresenter();
            // Placed in the star column, to the right of the chevron.
            presenter.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            grid.Children.Add(presenter);

            return border;
        });
    }

    /// <summary>Item template showing the item's name.</summary>
    internal static IDataTemplate CreateNameItemTemplate()
    {
        // Typed as object so it accepts any item; when an item has no Name property the binding
        // resolves to nothing and the text stays empty.
        return new FuncDataTemplate<object>((_, _) =>
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Name"));
            return text;
        });
    }

    /// <summary>Item template showing the title above smaller detail text.</summary>
    internal static IDataTemplate CreateTitleDetailsItemTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var panel = new StackPanel();

            var title = new TextBlock();
            // Resolves against the item as the data context, like the Details binding below.
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            panel.Children.Add(title);

            var details = new TextBlock();
            details.Bind(TextBlock.TextProperty, new Binding("Details"));
            // Set directly rather than at template priority, making the detail line smaller than
            // the title.
            details.FontSize = 10;
            panel.Children.Add(details);

            return panel;
        });
    }

    /// <summary>Item template showing the item's title.</summary>
    internal static IDataTemplate CreateTitleItemTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Title"));
            return text;
        });
    }

    /// <summary>Fully transparent white brush.</summary>
    internal static IBrush CreateTransparentBrush()
    {
        return new SolidColorBrush { Color = Color.FromUInt32(16777215u) };
    }
}
