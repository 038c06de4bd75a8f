namespace JalmeTia.App.Infrastructure;

using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

/// <summary>
/// A picture's saved bytes (JPEG or PNG) as a thumbnail.
/// Decoded from the stream, not a path; frozen so the UI thread may take it across. Anything the
/// decoder does not like is just no thumbnail.
/// </summary>
public sealed class PictureThumbnailConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // No bytes, or a value that is not bytes, gives no thumbnail rather than an error.
        if (value is not byte[] bytes || bytes.Length <= 0) return null;

        try
        {
            var thumb = new BitmapImage();
            thumb.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the stream does not need to stay
            // open after this call.
            thumb.CacheOption = BitmapCacheOption.OnLoad;
            thumb.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            // Only the height is set, so the decoder scales the width to keep the picture's aspect
            // ratio.
            thumb.DecodePixelHeight = 240;
            thumb.StreamSource = new MemoryStream(bytes, false);
            thumb.EndInit();
            thumb.Freeze();

            return thumb;
        }
        catch (Exception e) when (e is NotSupportedException or FileFormatException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
