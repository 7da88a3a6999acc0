/*
 * Used by bindings in one direction only: a parsable colour string becomes a SolidColorBrush,
 * while a non-string or unparsable value gives null and leaves the target unset.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace OsintBrowserManager.App.Controls;

/// <summary>Turns a "#RRGGBB" text, such as CheckRowViewModel.StatusColorHex, into a brush.</summary>
public class HexColorToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string hex && Color.TryParse(hex, out var color) ? new SolidColorBrush(color) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
