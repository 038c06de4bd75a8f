namespace JalmeTia.App.Infrastructure;

using System.Windows.Data;
using System.Windows.Media.Imaging;
using JalmeTia.Core.Receipts;
using JalmeTia.Devices;

/// <summary>
/// A receipt as an on-screen preview of the printed strip: the paper-width visual of the receipt,
/// rendered at 96 dpi and frozen. Anything the renderer refuses is just no preview.
/// </summary>
public sealed class ReceiptPictureConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is not Receipt receipt) return null;

        try
        {
            var paper = OfficeReceipt.PaperFor(receipt);
            // The strip is as tall as the drawn ink, so the preview has no blank paper below the
            // last line.
            var (visual, inkHeight) = WpfDocumentRenderer.DrawReceipt(receipt, paper.Dots);
            // The paper's dot count is used directly as pixels at 96 dpi, so one printer dot
            // becomes one device unit on screen.
            var strip = new RenderTargetBitmap(paper.Dots, inkHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            strip.Render(visual);
            strip.Freeze();

            return strip;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}
