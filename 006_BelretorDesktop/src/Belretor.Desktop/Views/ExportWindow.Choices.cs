/*
 * Two private records give selection controls readable item text through ToString: one pairs a key
 * with a display label, and the other wraps a local publishing font.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Belretor.Desktop.Localization;
using Belretor.Core.Library;
using Belretor.Domain;

namespace Belretor.Desktop.Views;

public partial class ExportWindow : Window
{
    private sealed record Choice(string Key, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed record FontChoice(LocalPublishingFont Font)
    {
        /// <summary>
        /// Joins family, culture-formatted weight, a localized Italic tag only for italic fonts,
        /// and file name with " · " separators.
        /// </summary>
        public override string ToString() =>
            Font.Family + " · " + Font.Weight.ToString(L10n.Current.Culture) +
            (Font.Italic ? " · " + L10n.T("Italic") : "") + " · " + Font.FileName;
    }
}
