/*
 * Turns a jagged grid of booleans into a grayscale bitmap with one pixel per cell, true cells
 * black, taking its width from the first row and its height from the row count.
 */
namespace JalmeTia.App.Infrastructure;

using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>
/// Modules to a 1-module-per-pixel Gray8 bitmap, true modules black. Frozen, so it may be shared.
/// </summary>
public sealed class QrModulesConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // An empty grid or an empty first row yields no image.
        if (value is not bool[][] modules || modules.Length <= 0 || modules[0].Length == 0) return null;

        var size = modules[0].Length;
        var rows = modules.Length;
        // Gray8 uses one byte per pixel, so the stride equals the width; for a 21 by 21 grid that
        // is 441 bytes, with row 2 starting at byte 42.
        var pixels = new byte[size * rows];
        for (var row = 0; row < rows; row++)
        {
            // A value of 0 is black and 255 is white.
            for (var col = 0; col < size; col++) pixels[(row * size) + col] = modules[row][col] ? (byte)0 : byte.MaxValue;
        }

        var bitmap = BitmapSource.Create(size, rows, 96, 96, PixelFormats.Gray8, null, pixels, size);
        bitmap.Freeze();

        return bitmap;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
