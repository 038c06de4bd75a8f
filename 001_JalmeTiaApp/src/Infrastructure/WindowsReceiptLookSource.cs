using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JalmeTia.Core.Receipts;
using JalmeTia.Devices.Printing;
using JalmeTia.ViewModels.Infrastructure;
using Microsoft.Win32;

namespace JalmeTia.App.Infrastructure;

/// <summary>
/// Picks the receipt's logo with the system file dialog, decodes it to grey pixels, and lists
/// the installed fixed-pitch font families.
/// </summary>
public sealed class WindowsReceiptLookSource : IReceiptLookSource
{
    /// <summary>
    /// Filled on the first Fonts call and reused afterwards, so fonts installed later are not
    /// listed until the program restarts.
    /// </summary>
    private IReadOnlyList<string>? _fonts;

    /// <summary>Asks the user for a picture to use as the receipt's logo.</summary>
    public PictureFile? Pick()
    {
        OpenFileDialog dialog = new()
        {
            Title = "Choose the receipt's logo",
            Filter = "Pictures (PNG, JPEG, BMP)|*.png;*.jpg;*.jpeg;*.bmp|All files|*.*",
            Multiselect = false,
            CheckFileExists = true,
        };
        // Owned by the active window.
        Window? owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        // ShowDialog returns null or false when the user cancels; either way no picture is
        // returned.
        if (dialog.ShowDialog(owner) != true)
        {
            return null;
        }
        string path = dialog.FileName;
        long length;
        try
        {
            // Only the size is read here. The bytes are read later, through the delegate, so a
            // file changed after picking is read as it is then.
            length = new FileInfo(path).Length;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The dialog just let it be chosen; reading it surfaces the refusal in words.
            length = 0;
        }
        // File.ReadAllBytes runs each time the delegate is called, so a read failure surfaces at
        // that point rather than here.
        return new PictureFile(Path.GetFileName(path), length, () => File.ReadAllBytes(path));
    }

    /// <summary>Decodes a picture into the grey pixels the receipt's logo is built from.</summary>
    /// <remarks>
    /// The shrink the logo needs is decode-time (<see cref="BitmapImage.DecodePixelWidth"/>), so
    /// a wall-filling image becomes a picture of at most the given size, and the pixels are read
    /// through a 32-bit format so a transparent background is flattened to paper rather than dropped.
    /// </remarks>
    public GrayImage? Decode(byte[] bytes, int maxWidth, int maxHeight)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        try
        {
            int pixelWidth;
            int pixelHeight;
            using (MemoryStream probe = new(bytes, writable: false))
            {
                // DelayCreation reads enough of the file to learn the frame's size without
                // decoding every pixel, so the size check below runs before any full decode.
                BitmapFrame frame = BitmapDecoder.Create(probe,
                    BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.None).Frames[0];
                pixelWidth = frame.PixelWidth;
                pixelHeight = frame.PixelHeight;
            }
            // The cast to long keeps the product from overflowing int. For example, 8000 × 5000 is
            // exactly 40,000,000 and passes, while 8001 × 5000 is rejected.
            if (pixelWidth < 1 || pixelHeight < 1 || (long)pixelWidth * pixelHeight > 40_000_000L)
            {
                // Decompression-bomb guard.
                return null;
            }
            // Shrink at decode time so the picture fits the given limits.
            double shrink = Math.Min(1d, Math.Min((double)maxWidth / pixelWidth, (double)maxHeight / pixelHeight));
            BitmapImage image = new();
            image.BeginInit();
            // OnLoad decodes the whole stream during EndInit, so the image does not depend on the
            // stream afterwards.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            image.StreamSource = new MemoryStream(bytes, writable: false);
            // Example: a 2000 × 1000 picture with limits of 384 × 200 gives shrink = min(0.192,
            // 0.2) = 0.192, so it decodes at 384 × 192. Pictures already within the limits keep
            // their size.
            if (shrink < 1)
            {
                image.DecodePixelWidth = Math.Max(1, (int)Math.Floor(pixelWidth * shrink));
                image.DecodePixelHeight = Math.Max(1, (int)Math.Floor(pixelHeight * shrink));
            }
            image.EndInit();
            // Bgra32 fixes the byte order read below as blue, green, red, alpha.
            FormatConvertedBitmap bgra = new(image, PixelFormats.Bgra32, null, 0d);
            int width = bgra.PixelWidth;
            int height = bgra.PixelHeight;
            if (width < 1 || height < 1)
            {
                return null;
            }
            byte[] source = new byte[width * height * 4];
            bgra.CopyPixels(source, width * 4, 0);
            // The result is clipped to the limits even if the decoder returns a pixel or so more
            // than asked.
            int cellWidth = Math.Min(width, maxWidth);
            int cellHeight = Math.Min(height, maxHeight);
            byte[] gray = new byte[cellWidth * cellHeight];
            for (int y = 0; y < cellHeight; y++)
            {
                for (int x = 0; x < cellWidth; x++)
                {
                    // Source rows are width × 4 bytes long, so the index uses the decoded width,
                    // not the clipped cellWidth.
                    int at = (y * width + x) * 4;
                    byte blue = source[at];
                    byte green = source[at + 1];
                    byte red = source[at + 2];
                    double alpha = source[at + 3] / 255d;
                    // Perceived luminance, flattened over white paper.
                    double luma = (0.299 * red) + (0.587 * green) + (0.114 * blue);
                    // Example: a fully transparent pixel gives 255 (paper white). An opaque pure
                    // red gives 0.299 × 255 = 76.2, which rounds to 76.
                    gray[y * cellWidth + x] = (byte)Math.Round((luma * alpha) + (255d * (1d - alpha)));
                }
            }
            return new GrayImage(cellWidth, cellHeight, gray);
        }
        catch (Exception exception) when (exception is NotSupportedException or FileFormatException
            or ArgumentException or InvalidOperationException or IOException or COMException
            or OverflowException)
        {
            // Any decoding failure returns null, the same as a picture refused for its size.
            return null;
        }
    }

    /// <summary>The fixed-pitch families among the system fonts.</summary>
    /// <remarks>Listed once each, sorted without regard to case, and built only on the first call.</remarks>
    public IReadOnlyList<string> Fonts() => _fonts ??=
        [.. System.Windows.Media.Fonts.SystemFontFamilies
            .Where(OneWidth)
            .Select(f => f.Source)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)];

    /// <summary>Whether the family's regular face draws 'i', 'M' and '0' at one and the same advance.</summary>
    private static bool OneWidth(FontFamily family)
    {
        try
        {
            // Symbol fonts are excluded even if their advances match, since their glyphs are not
            // letters.
            if (!new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal)
                    .TryGetGlyphTypeface(out GlyphTypeface glyphs) || glyphs.Symbol)
            {
                return false;
            }
            // A character the face lacks yields -1, which can never equal a positive advance, so
            // the family is rejected.
            double Width(char character) =>
                glyphs.CharacterToGlyphMap.TryGetValue(character, out ushort glyph) ? glyphs.AdvanceWidths[glyph] : -1d;
            double narrow = Width('i');
            // Advances are in em units, so 0.001 is a thousandth of the font size.
            return narrow > 0d && Math.Abs(narrow - Width('M')) < 0.001 && Math.Abs(narrow - Width('0')) < 0.001;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            // A family whose face cannot be read is treated as not fixed-width rather than failing
            // the whole list.
            return false;
        }
    }
}
