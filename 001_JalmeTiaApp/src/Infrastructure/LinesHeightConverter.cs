namespace JalmeTia.App.Infrastructure;

using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

/// <summary>
/// Sizes a row in whole typographic lines:
/// the font size, times the family's real line spacing, times the requested line count, rounded
/// up so a row is never one pixel short of its textblock.
/// </summary>
public sealed class LinesHeightConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(values);

        var size = values.Length > 0 && values[0] is double s ? s : 12.0;
        var spacing = values.Length > 1 && values[1] is FontFamily family ? family.LineSpacing : 1.33;
        // A missing or non-numeric parameter falls back to two lines.
        var lines = int.TryParse(parameter as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 2;

        // For example, size 12 with spacing 1.33 over 2 lines gives 31.92, which rounds up to 32
        // and becomes 33 with the extra pixel.
        return Math.Ceiling(size * spacing * lines) + 1;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
