using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Belretor.Desktop.Editing;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop.Views;

/// <summary>
/// The paragraph-style, line-height, paragraph-gap, first-line-indent, font-size, editor-font and column-width
/// controls of the typography settings. It raises <see cref="OptionsRequested"/> and never writes the
/// preferences record itself.
/// </summary>
public partial class TypographySettingsView : UserControl
{
    private bool updating;

    /// <summary>
    /// The copy of these options the view currently holds, starting from the defaults.
    /// </summary>
    private EditorOptions current = new(
        LiveSpelling: false,
        SpellingLanguage: "en-GB",
        ParagraphMode: "novel",
        LineHeight: 1.4,
        ParagraphSpacingEm: 0,
        FirstLineIndentEm: 0,
        FontSize: 18,
        FontFamily: "Georgia",
        ColumnWidth: 656);

    public TypographySettingsView() { InitializeComponent(); SetOptions(current); }

    /// <summary>Raised with the clamped options when a typography control changes them.</summary>
    public event Action<EditorOptions>? OptionsRequested;

    /// <summary>Adopts the options in force, without raising <see cref="OptionsRequested"/>.</summary>
    public void SetOptions(EditorOptions options)
    {
        updating = true;
        current = options;

        NovelChoice.Classes.Set("active", !ParagraphModes.IsBlock(options.ParagraphMode));
        BlockChoice.Classes.Set("active", ParagraphModes.IsBlock(options.ParagraphMode));

        Select(LineHeightPicker, options.LineHeight);
        Select(SpacingPicker, options.ParagraphSpacingEm);
        Select(IndentPicker, options.FirstLineIndentEm);
        Select(FontSizePicker, options.FontSize);
        Select(ColumnPicker, options.ColumnWidth);
        foreach (var item in FontPicker.Items.OfType<ComboBoxItem>())
            if (string.Equals(item.Tag as string, options.FontFamily, StringComparison.OrdinalIgnoreCase))
                FontPicker.SelectedItem = item;
        PaintPreview();

        updating = false;
    }

    private void Novel_Click(object? sender, RoutedEventArgs e) =>
        Raise(current with { ParagraphMode = "novel" });

    private void Block_Click(object? sender, RoutedEventArgs e) =>
        Raise(current with { ParagraphMode = "block" });

    private void Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (updating || LineHeightPicker is null) return;
        Raise(current with
        {
            LineHeight = Number(LineHeightPicker, current.LineHeight),
            ParagraphSpacingEm = Number(SpacingPicker, current.ParagraphSpacingEm),
            FirstLineIndentEm = Number(IndentPicker, current.FirstLineIndentEm),
            FontSize = Number(FontSizePicker, current.FontSize),
            FontFamily = (FontPicker.SelectedItem as ComboBoxItem)?.Tag as string ?? current.FontFamily,
            ColumnWidth = Number(ColumnPicker, current.ColumnWidth),
        });
    }

    /// <summary>
    /// Forwards the edited record, clamped and with the paragraph style spelled canonically, and only when it
    /// really differs from what is already in force — an unchanged pick must not start another round trip.
    /// </summary>
    private void Raise(EditorOptions options)
    {
        var clamped = options with
        {
            ParagraphMode = ParagraphModes.Canonical(options.ParagraphMode),
            LineHeight = EditorTypography.ClampLineHeight(options.LineHeight),
            ParagraphSpacingEm = EditorTypography.ClampSpacing(options.ParagraphSpacingEm),
            FirstLineIndentEm = EditorTypography.ClampIndent(options.FirstLineIndentEm),
            FontSize = EditorTypography.ClampFontSize(options.FontSize),
            FontFamily = EditorTypography.CanonicalFont(options.FontFamily),
            ColumnWidth = EditorTypography.ClampColumn(options.ColumnWidth),
        };
        if (clamped == current) return;
        OptionsRequested?.Invoke(clamped);
    }

    // ---------------------------------------------------------------- preview

    /// <summary>
    /// Paints the two preview paragraphs with the current font, size, line height, indent and paragraph gap.
    /// </summary>
    private void PaintPreview()
    {
        if (PreviewFirst is null) return;
        var size = current.FontSize;
        var face = EditorTypography.Face(current.FontFamily);
        var height = size * current.LineHeight;
        var indent = new Thickness(size * current.FirstLineIndentEm, 0, 0, 0);
        var gap = EditorTypography.ParagraphGap(size, current.ParagraphSpacingEm);
        Paint(PreviewFirst, face, size, height, indent, gap);
        Paint(PreviewSecond, face, size, height, indent, 0);
    }

    private static void Paint(TextBlock block, FontFamily face, double size, double height, Thickness indent, double gap)
    {
        block.FontFamily = face;
        block.FontSize = size;
        block.LineHeight = height;
        block.Margin = new Thickness(indent.Left, 0, 0, gap);
    }

    // ---------------------------------------------------------------- pickers

    private static void Select(ComboBox picker, double value)
    {
        foreach (var item in picker.Items.OfType<ComboBoxItem>())
            if (Number(item) is { } number && Math.Abs(number - value) < 0.001)
                picker.SelectedItem = item;
    }

    private static double Number(ComboBox picker, double fallback) =>
        Number(picker.SelectedItem as ComboBoxItem) ?? fallback;

    private static double? Number(ComboBoxItem? item) =>
        double.TryParse(item?.Tag as string, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
}
