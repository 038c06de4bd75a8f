using System.IO;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using DwFixedPage = System.Windows.Documents.FixedPage;
using JalmeTia.Core.Checks;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.Reporting;
using JalmeTia.Devices;
using JalmeTia.Devices.Fakes;
using JalmeTia.Devices.Printing;

namespace JalmeTia.App.Infrastructure;

/// <summary>
/// Paints receipts, reports and checks to PNG pages, and lays a report out as an XPS
/// fixed document with one page per report page.
/// </summary>
public sealed class WpfDocumentRenderer : IDocumentRenderer
{
    /// <summary>The receipt's width in printer dots.</summary>
    public const int ReceiptDots = 576;
    /// <summary>The resolution report pages are rendered at.</summary>
    private const double ReportDpi = 150;

    /// <inheritdoc />
    public RenderedDocument RenderReceipt(Receipt receipt)
    {
        (DrawingVisual visual, int height) = DrawReceipt(receipt, ReceiptDots);
        // At 96 dpi one printer dot is one pixel.
        return new RenderedDocument([Png(visual, ReceiptDots, height, 96)], null);
    }

    /// <summary>The given receipt painted the way <see cref="RenderReceipt"/> paints it, and the height the ink ends.</summary>
    public static (DrawingVisual Visual, int Height) DrawReceipt(Receipt receipt, int dots)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // The receipt's own font family when this machine has it, otherwise the report body face.
        const double margin = 12;
        // The lookup trims the name and ignores case, so " consolas" matches an installed
        // Consolas.
        Typeface body = receipt.Font?.Family is { } family && Installed(family)
            ? new Typeface(new FontFamily(family), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal)
            : ReportPagePainter.Body;
        // Emphasised lines use the bold weight of the same family.
        Typeface bold = new(body.FontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        // Measured at size 100 so that dividing by 100 gives the width of one character per unit
        // of font size.
        FormattedText measure = new("M", System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, body, 100, Brushes.Black, 1);
        // The largest half-point size at which a full line of the receipt's width fits between the margins.
        double size = Math.Floor((dots - 2 * margin) / (receipt.Width * measure.WidthIncludingTrailingWhitespace / 100) * 2) / 2;
        // Example: 576 dots, 12 margin, 48 characters, and an M 60 wide at size 100 gives 552 /
        // 28.8 = 19.17, floored to the half point as 19; the advance is then ceil(19 × 1.35) = 26.
        double advance = Math.Ceiling(size * 1.35);
        string? problem = receipt.Logo?.Problem;
        // A logo that reports a problem stops the whole receipt, not just the image.
        if (problem is not null)
        {
            throw new ArgumentException(problem, nameof(receipt));
        }
        BitmapSource? logo = receipt.Logo is { } soft
            ? LogoBitmap(soft.FittedTo(dots - (int)(2 * margin)))
            : null;
        double logoSpace = logo is null ? 0 : logo.PixelHeight + advance;
        // One extra advance beyond the lines leaves a blank line's room at the bottom.
        int height = (int)Math.Ceiling(2 * margin + logoSpace + (advance * (receipt.Lines.Count + 1)));
        DrawingVisual visual = new();
        using DrawingContext context = visual.RenderOpen();
        // RenderTargetBitmap starts transparent, so the paper is painted white first.
        context.DrawRectangle(Brushes.White, null, new Rect(0, 0, dots, height));
        double y = margin;
        if (logo is not null)
        {
            // Flooring keeps the logo on whole pixels, so its 1-bit edges stay sharp.
            context.DrawImage(logo, new Rect(Math.Floor((dots - logo.PixelWidth) / 2d), y, logo.PixelWidth, logo.PixelHeight));
            y += logoSpace;
        }
        foreach (ReceiptLine line in receipt.Lines)
        {
            if (line.Style == ReceiptLineStyle.Rule)
            {
                context.DrawLine(new Pen(Brushes.Black, 1.5), new Point(margin, y + (advance / 2)),
                    new Point(dots - margin, y + (advance / 2)));
                y += advance;
                continue;
            }
            Typeface face = line.Style == ReceiptLineStyle.Heading ? bold : body;
            FormattedText text = new(line.Text, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, face, size, Brushes.Black, 1);
            // Emphasised and centred lines shorter than the receipt's width are centred; all else starts at the margin.
            double center = (line.Style is ReceiptLineStyle.Heading or ReceiptLineStyle.Centred)
                && line.Text.Length < receipt.Width - 1
                ? (dots - text.WidthIncludingTrailingWhitespace) / 2
                : margin;
            // Text wider than the paper would centre to a negative x; Math.Max keeps it at the
            // left margin.
            context.DrawText(text, new Point(Math.Max(margin, center), y));
            y += advance;
        }
        return (visual, height);
    }

    /// <summary>Whether this machine has the family.</summary>
    public static bool Installed(string family) => InstalledFamilies.Value.Contains(family.Trim());

    /// <summary>The installed families' source names, once each, compared without regard to case.</summary>
    private static readonly Lazy<HashSet<string>> InstalledFamilies = new(() =>
        new HashSet<string>(Fonts.SystemFontFamilies.Select(family => family.Source), StringComparer.OrdinalIgnoreCase));

    /// <summary>The logo's 1-bpp page, as the image WPF shows for it.</summary>
    public static BitmapSource LogoBitmap(ReceiptLogo logo)
    {
        ArgumentNullException.ThrowIfNull(logo);
        string? problem = logo.Problem;
        if (problem is not null)
        {
            throw new ArgumentException(problem, nameof(logo));
        }
        byte[] inverted = new byte[logo.Bits.Length];
        for (int i = 0; i < inverted.Length; i++)
        {
            // BlackWhite draws a set bit as white, so every bit is flipped before display.
            inverted[i] = (byte)~logo.Bits[i];
        }
        BitmapSource image = BitmapSource.Create(logo.Width, logo.Height, 96, 96, PixelFormats.BlackWhite,
            null, inverted, logo.Stride);
        // Frozen so the bitmap cannot change and may be used from other threads.
        image.Freeze();
        return image;
    }

    /// <inheritdoc />
    public RenderedDocument RenderReport(ReportPages pages)
    {
        ArgumentNullException.ThrowIfNull(pages);
        PageGeometry g = pages.Geometry;
        const double scale = ReportDpi / 96;
        List<DrawingVisual> drawings = DrawReport(pages);
        // Geometry is in 96-per-inch units. Example: a page 816 wide renders 1275 pixels wide at
        // 150 dpi.
        return new RenderedDocument(drawings.Select(v => Png(v, (int)Math.Round(g.Width * scale), (int)Math.Round(g.Height * scale), ReportDpi)).ToList(), Xps(drawings, g));
    }

    /// <inheritdoc />
    public RenderedDocument RenderReceiptOnPage(Receipt receipt, string heading)
    {
        DrawingVisual visual = DrawReceiptOnPage(receipt, OfficeReceipt.PaperFor(receipt), heading);
        const double size = ReportDpi / 96;
        // 816 × 1056 is a letter page at 96 units per inch; at 150 dpi it becomes 1275 × 1650
        // pixels.
        return new RenderedDocument([Png(visual, (int)Math.Round(816 * size), (int)Math.Round(1056 * size), ReportDpi)], null);
    }

    /// <inheritdoc />
    public RenderedDocument RenderChecks(CheckPages pages)
    {
        ArgumentNullException.ThrowIfNull(pages);
        const double size = ReportDpi / 96;
        var images = new List<byte[]>();
        images.AddRange(CheckPagePainter.DrawAll(pages).Select(v => Png(v, (int)Math.Round(816 * size), (int)Math.Round(1056 * size), ReportDpi)));
        return new RenderedDocument(images, null);
    }

    /// <summary>The receipt painted on a letter page under a heading, framed by a dashed rectangle.</summary>
    public static DrawingVisual DrawReceiptOnPage(Receipt receipt, ReceiptPaper paper, string heading)
    {
        ArgumentNullException.ThrowIfNull(paper);
        (DrawingVisual board, int boardHeight) = DrawReceipt(receipt, paper.Dots);
        // Maps 203-dpi printer dots to 96-per-inch units. Example: 576 dots become about 272
        // units, roughly 2.8 inches.
        const double size = 96d / 203;
        const double margin = 72;
        DrawingVisual visual = new();
        using DrawingContext context = visual.RenderOpen();
        context.DrawRectangle(Brushes.White, null, new Rect(0, 0, 816, 1056));
        FormattedText title = new(heading, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI, Arial"), FontStyles.Normal,
                FontWeights.Bold, FontStretches.Normal), 14, Brushes.Black, 1);
        context.DrawText(title, new Point(margin, margin));
        double top = margin + title.Height + 12;
        double width = paper.Dots * size;
        double height = boardHeight * size;
        // A dashed rectangle marks the receipt's edges.
        Pen pen = new(Brushes.Black, 0.5)
        {
            DashStyle = DashStyles.Dash
        };
        // The frame stands 6 units outside the receipt on every side.
        context.DrawRectangle(null, pen, new Rect(margin - 6, top - 6, width + 12, height + 12));
        // Scales the dot-sized drawing down and moves it under the heading; Pop restores the plain
        // transform.
        context.PushTransform(new MatrixTransform(size, 0, 0, size, margin, top));
        context.DrawDrawing(board.Drawing);
        context.Pop();
        return visual;
    }

    /// <summary>One <see cref="DrawingVisual"/> per page, drawn top-left at the geometry's size.</summary>
    public static List<DrawingVisual> DrawReport(ReportPages pages)
    {
        ArgumentNullException.ThrowIfNull(pages);
        return pages.Pages.Select(page =>
        {
            var visual = new DrawingVisual();
            using DrawingContext context = visual.RenderOpen();
            ReportPagePainter.Draw(context, page, pages.Geometry, Brushes.White, Brushes.Black, 1.0);
            return visual;
        }).ToList();
    }

    /// <summary>
    /// The pages laid out on a <see cref="System.Windows.Documents.FixedDocument"/>, one <see cref="PageContent"/> per page.
    /// </summary>
    public static FixedDocument FixedDocument(IEnumerable<Visual> pages, double width, double height)
    {
        ArgumentNullException.ThrowIfNull(pages);
        var document = new FixedDocument();
        // The paginator's size must match the pages, or printing lays them out at a default size.
        document.DocumentPaginator.PageSize = new Size(width, height);
        foreach (Visual visual in pages)
        {
            var page = new DwFixedPage { Width = width, Height = height };
            page.Children.Add(new VisualHost(visual, width, height));
            var content = new PageContent();
            ((System.Windows.Markup.IAddChild)content).AddChild(page);
            document.Pages.Add(content);
        }
        return document;
    }

    /// <summary>Encodes one visual as PNG at the given pixel size and dpi.</summary>
    private static byte[] Png(Visual visual, int width, int height, double dpi)
    {
        var target = new RenderTargetBitmap(width, height, dpi, dpi, PixelFormats.Pbgra32);
        target.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(target));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>A fixed document of the same pages, serialised into an XPS package in memory.</summary>
    /// <remarks>A failed serialisation keeps the PNGs and only loses the XPS copy.</remarks>
    private static byte[]? Xps(IReadOnlyList<DrawingVisual> pages, PageGeometry g)
    {
        // WPF reads pack:// only through PackageStore, so the package is opened and registered before
        // the write and removed whatever happens; the GUID is for concurrent calls' distinctness.
        Uri source = new($"pack://report-{Guid.NewGuid():N}.xps");
        using var memory = new MemoryStream();
        try
        {
            using (Package package = Package.Open(memory, FileMode.Create, FileAccess.ReadWrite))
            {
                // Registration must precede XpsDocument, which resolves the pack URI through
                // PackageStore.
                PackageStore.AddPackage(source, package);
                using var xps = new XpsDocument(package, CompressionOption.Normal, source.AbsoluteUri);
                XpsDocument.CreateXpsDocumentWriter(xps).Write(WpfDocumentRenderer.FixedDocument(pages, g.Width, g.Height));
            }
            // Read after the package is disposed, so everything it buffered is already flushed
            // into the stream.
            return memory.ToArray();
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or NotSupportedException)
        {
        }
        finally
        {
            // Runs on success and failure alike, so a failed write leaves no registration behind.
            PackageStore.RemovePackage(source);
        }
        return null;
    }

    /// <summary>A visual positioned at the origin with its own size, as a <see cref="DwFixedPage"/> child.</summary>
    private sealed class VisualHost : FrameworkElement
    {
        private readonly Visual _visual;
        private readonly Size _size;

        public VisualHost(Visual visual, double width, double height)
        {
            _visual = visual;
            _size = new Size(width, height);
            AddVisualChild(visual);
        }

        /// <summary>
        /// Exactly one child, the hosted visual.
        /// </summary>
        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => _visual;

        /// <summary>
        /// Always asks for the page's size, whatever space is offered.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) => _size;
    }
}
