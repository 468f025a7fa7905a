/*
 * Provides XAML localization. The Tr markup extension binds to L10n.Current's Language only so
 * that it is re-evaluated when the language changes; its converter ignores that value and looks up
 * the key. LocalizedValueConverter chooses a formatting from the converter parameter and maps
 * known codes to English source strings before translating them.
 */
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;

namespace Belretor.Desktop.Localization;

public sealed class TrExtension(string key) : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding("Language") { Source = L10n.Current, Mode = BindingMode.OneWay, Converter = new FuncValueConverter<string, string>(_ => L10n.Current[key]) };
}

public sealed class LocalizedValueConverter : IValueConverter
{
    public static LocalizedValueConverter Instance { get; } = new();
    /// <summary>
    /// An unknown or missing parameter translates the value's string form, and a null value becomes
    /// the empty string.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => (parameter as string) switch
    {
        "words" => L10n.F("Words: {0:N0}", value!),
        "date" when value is DateTimeOffset time => time.ToString("dd MMM · HH:mm:ss", L10n.Current.Culture),
        "revision" => L10n.T((value as string) switch { "autosave" => "Automatic save", "save" => "Manual save", "restore" => "Restored revision", _ => value?.ToString() ?? "" }),
        "reference" => L10n.T((value as string) switch { "character" => "Character", "place" => "Place", "lore" => "Lore", _ => value?.ToString() ?? "" }),
        _ => L10n.T(value?.ToString() ?? "")
    };
    /// <summary>
    /// Used only in one-way bindings.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
