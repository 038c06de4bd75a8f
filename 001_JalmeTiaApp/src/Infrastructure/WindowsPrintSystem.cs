using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Printing;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using JalmeTia.Core.Checks;
using JalmeTia.Core.Receipts;
using JalmeTia.Core.Reporting;
using JalmeTia.Devices;
using JalmeTia.Devices.Printing;

namespace JalmeTia.App.Infrastructure;

/// <summary>The Windows side of printing: queue discovery and health from the print system,
/// receipts drawn and spooled as roll stock, and pages drawn at report density and spooled
/// as Letter sheets through the standard printer pipeline.</summary>
public sealed class WindowsPrintSystem : IPrintSystem, IInstalledPrinters
{
    /// <summary>The design grid is 96 per inch; pages are pre-scaled to this many dots per
    /// inch before the spooler sees them.</summary>
    public const double ReportDpi = 300;

    /// <summary>How long a health query is given to answer before the device is taken as
    /// silent rather than held to.</summary>
    private static readonly TimeSpan QueryWait = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// Counts output files handed out under a redirect; only changed through Interlocked, since raw
    /// sends run on pool threads.
    /// </summary>
    private int _redirected;

    /// <summary>When set, jobs are written to this file, numbered copies after the first,
    /// rather than sent to a device. Always null in the application.</summary>
    public string? RedirectTo { get; init; }

    /// <summary>Receives a line for each step of a print; silent when unset.</summary>
    public Action<string>? Trace { get; init; }

    /// <summary>Print queue names in Windows, alphabetical.</summary>
    public IReadOnlyList<string> List()
    {
        try
        {
            using var server = new LocalPrintServer();
            using var queues = server.GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections]);
            var names = new List<string>();
            // Sorted in the current culture, ignoring case, because the list is shown to people.
            names.AddRange(queues.Select(q => q.FullName).Order(StringComparer.CurrentCultureIgnoreCase));
            return names;
        }
        catch (Exception ex) when (ex is PrintSystemException or InvalidOperationException)
        {
            // A print system that cannot be reached yields no printers rather than an error.
            return [];
        }
    }

    /// <summary>The queue reports print to when Windows has a default configured.</summary>
    public string? DefaultPrinter()
    {
        try
        {
            using var default_ = LocalPrintServer.GetDefaultPrintQueue();
            return string.IsNullOrWhiteSpace(default_?.FullName) ? null : default_.FullName;
        }
        catch (Exception ex) when (ex is PrintSystemException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Reads the queue's own opinion of its health from the print system. A queue
    /// that is not installed is reported offline.</summary>
    public DeviceStatus Check(string printerName)
    {
        try
        {
            using var server = new LocalPrintServer();
            // Find hands back one undisposed queue, so it is disposed here.
            using var queue = Find(server, printerName);
            return queue is null
                ? new DeviceStatus(DeviceState.Offline, "is not installed on this computer")
                : Describe(queue);
        }
        catch (PrintSystemException ex)
        {
            return new DeviceStatus(DeviceState.Error, "cannot be asked how it is: " + ex.Message);
        }
    }

    /// <summary>Prints one receipt as a roll the length the receipt needs.</summary>
    public Task PrintReceiptAsync(PrintJob job, Receipt receipt, ReceiptPaper paper, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(receipt);
        ArgumentNullException.ThrowIfNull(paper);

        return RunOnStaThread(() =>
        {
            // A layout defect is reported as a drawing failure, not as a printer problem.
            Bitmap bitmap;
            try
            {
                var (visual, dots) = WpfDocumentRenderer.DrawReceipt(receipt, paper.Dots);
                // Scale 1 because the receipt is laid out directly in printer dots.
                bitmap = ToGdi(visual, paper.Dots, dots, scale: 1, dpi: 203); // One design pixel is one dot; 203 is the device's own.
            }
            catch (Exception ex) when (ex is not (OutOfMemoryException or OperationCanceledException))
            {
                throw new ReceiptDrawingException(ex.Message, ex);
            }

            using (bitmap)
            {
                Trace?.Invoke($"receipt drawn {paper.Dots} x {bitmap.Height} dots");
                // For example 576 dots on the roll is 576 / 203 * 100, about 283.7 hundredths of
                // an inch.
                var width = (float)(paper.Dots / 203.0 * 100); // Hundredths of an inch, which is what GDI measures in.
                var length = (float)(bitmap.Height / 203.0 * 100);
                // For example 80 mm paper is 80 / 25.4 * 100, about 315 hundredths.
                var rollWidth = paper.PaperMillimetres / 25.4 * 100;

                var done = 0f;
                using var document = NewDocument(job);

                ChooseRollPaper(document, rollWidth);

                document.PrintPage += (_, e) =>
                {
                    var g = e.Graphics!;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

                    var area = e.PageSettings.PrintableArea;
                    // The drawing never extends past the roll width, even when the driver reports
                    // a wider printable area.
                    var rollAreaWidth = (float)Math.Min(area.Width, rollWidth);
                    var x = Math.Max(0f, (rollAreaWidth - width) / 2);
                    // At least one hundredth per page, so a zero printable height cannot loop
                    // forever; the last page takes only what is left of the receipt.
                    var slice = Math.Min(Math.Max(1, area.Height), length - done);
                    const float dotsPerHundredth = 2.03f; // 203 dots per inch.
                    // The source rectangle is in bitmap pixels, so hundredths are converted back
                    // to dots: 100 hundredths done is 203 rows down.
                    var source = new RectangleF(0, done * dotsPerHundredth, paper.Dots, slice * dotsPerHundredth);

                    g.DrawImage(bitmap, new RectangleF(x, 0, width, slice), source, GraphicsUnit.Pixel);
                    done += slice;
                    // Half a hundredth of an inch is not a page, and asking for one costs a formfeed.
                    e.HasMorePages = done < length - 0.5f;
                };

                Print(document);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Prints the pages of a report, each drawn at <see cref="ReportDpi"/> and placed on a
    /// Letter sheet.
    /// </summary>
    public Task PrintReportAsync(PrintJob job, ReportPages pages, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(pages);

        return RunOnStaThread(() => PrintPages(job, WpfDocumentRenderer.DrawReport(pages), pages.Geometry.Width, pages.Geometry.Height), cancellationToken);
    }

    /// <summary>
    /// Prints a receipt on its own Letter sheet, under an optional heading.
    /// </summary>
    public Task PrintReceiptOnPageAsync(PrintJob job, Receipt receipt, ReceiptPaper paper, string? heading, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(receipt);

        return RunOnStaThread(
            () => PrintPages(job, [WpfDocumentRenderer.DrawReceiptOnPage(receipt, paper, heading)], 816, 1056),
            cancellationToken);
    }

    /// <summary>
    /// Prints check pages on Letter sheets. <see cref="CheckPagePainter"/> is the whole of the
    /// layout; these are the same draw-and-spool mechanics the report print uses.
    /// </summary>
    public Task PrintChecksAsync(PrintJob job, CheckPages pages, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(pages);

        return RunOnStaThread(() => PrintPages(job, CheckPagePainter.DrawAll(pages), 816, 1056), cancellationToken);
    }

    /// <summary>
    /// Draws each page at <see cref="ReportDpi"/> and spools them as portrait Letter sheets,
    /// one page per sheet. The bitmap's size is worked out from the pages' own
    /// <paramref name="pageWidth"/> x <paramref name="pageHeight"/>.
    /// </summary>
    private void PrintPages(PrintJob job, IReadOnlyList<Visual> pages, double pageWidth, double pageHeight)
    {
        // Design units are 96 per inch; Letter at 816 x 1056 becomes 2550 x 3300 pixels at 300
        // dpi.
        var pixelsWide = (int)Math.Round(pageWidth / 96 * ReportDpi);
        var pixelsHigh = (int)Math.Round(pageHeight / 96 * ReportDpi);

        // Every page is drawn before spooling starts, so a drawing failure prints nothing.
        var bitmaps = pages
            .Select(page => ToGdi(page, pixelsWide, pixelsHigh, scale: ReportDpi / 96, dpi: ReportDpi))
            .ToList();
        Trace?.Invoke($"{bitmaps.Count} Letter pages drawn at {ReportDpi} dpi");

        try
        {
            using var document = NewDocument(job);

            var paperSize = document.PrinterSettings.PaperSizes.Cast<PaperSize>()
                .FirstOrDefault(p => p.Kind == PaperKind.Letter);
            // Without a Letter size in the driver, its default paper is kept.
            if (paperSize is not null) document.DefaultPageSettings.PaperSize = paperSize;
            document.DefaultPageSettings.Landscape = false;

            var next = 0;
            document.PrintPage += (_, e) =>
            {
                var settings = e.PageSettings;
                var g = e.Graphics!;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                // HardMarginX/Y are the offset of the printable origin from the sheet's corner.
                g.DrawImage(bitmaps[next],
                    new RectangleF(-settings.HardMarginX, -settings.HardMarginY,
                        (float)(pageWidth / 96 * 100), (float)(pageHeight / 96 * 100)));
                next++;
                e.HasMorePages = next < bitmaps.Count;

            };

            Print(document);
        }
        finally
        {
            // The bitmaps are disposed even when spooling fails.
            bitmaps.ForEach(b => b.Dispose());
        }
    }

    /// <summary>
    /// Sends bytes to the printer as they are; under a redirect the job carries the next
    /// output file.
    /// </summary>
    public Task SendRawAsync(PrintJob job, byte[] bytes, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(job);
        // Raw jobs bypass PrintDocument, so the redirect file is attached to the job itself.
        var target = RedirectTo is not null
            ? job with { OutputFile = NextOutputFile() }
            : job;
        return Task.Run(() => RawSpooler.Send(target, bytes), cancellationToken);
    }

    /// <summary>The output files handed out under a redirect, in order.</summary>
    public List<string> Written { get; } = [];

    /// <summary>Asks a device a question over the queue's own connection and returns its
    /// answer; under a redirect the answer is empty.</summary>
    public Task<byte[]> QueryRawAsync(PrintJob job, byte[] query, int replyLength, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(job);
        // Under a redirect no device is asked, so callers must accept an empty reply.
        if (RedirectTo is not null) return Task.FromResult(Array.Empty<byte>());
        return Task.Run(() => RawSpooler.Query(job, query, replyLength, QueryWait), cancellationToken);
    }

    /// <summary>A page document targeted at the job's queue and spooled through the standard
    /// print controller, or written to the next output file under a redirect. A queue that is
    /// not installed is refused as offline.</summary>
    private PrintDocument NewDocument(PrintJob job)
    {
        var document = new PrintDocument
        {
            DocumentName = job.JobName,
            PrintController = new StandardPrintController(),
        };
        document.PrinterSettings.PrinterName = job.PrinterName;

        // An unknown printer name makes the settings invalid; checked before anything is spooled
        // so the caller gets an offline problem rather than a driver error.
        if (!document.PrinterSettings.IsValid)
        {
            document.Dispose();
            throw new PrinterProblemException(DeviceState.Offline, "is not installed on this computer");
        }

        document.PrinterSettings.Copies = 1;
        if (RedirectTo is not null)
        {
            document.PrinterSettings.PrintToFile = true;
            document.PrinterSettings.PrintFileName = NextOutputFile();
        }

        return document;
    }

    /// <summary>Picks the longest paper size within 16 hundredths of an inch of the roll's
    /// width, and reports what the page is.</summary>
    private void ChooseRollPaper(PrintDocument document, double rollWidth)
    {
        // 16 hundredths is about 4 mm, room for drivers that round roll widths.
        const int EqualityTolerance = 16; // Hundredths of an inch.
        var exact = document.PrinterSettings.PaperSizes.Cast<PaperSize>()
            .Where(p => Math.Abs(p.Width - rollWidth) <= EqualityTolerance)
            .OrderByDescending(p => p.Height)
            .FirstOrDefault();
        // With no size near the roll width, the driver's default paper stays and is still traced.
        if (exact is not null) document.DefaultPageSettings.PaperSize = exact;

        var chosen = document.DefaultPageSettings.PaperSize;
        Trace?.Invoke($"paper {chosen.PaperName} ({chosen.Width} x {chosen.Height} hundredths)");
    }

    /// <summary>Hands a finished document to the standard pipeline, reporting what is about to
    /// be printed to, and spools it.</summary>
    private void Print(PrintDocument document)
    {
        var settings = document.PrinterSettings;
        Trace?.Invoke("printing to " + settings.PrinterName + (settings.PrintToFile ? " -> " + settings.PrintFileName : string.Empty));
        document.Print();
        Trace?.Invoke("spooled");
    }

    /// <summary>Where a redirected job goes: the redirect file first, numbered copies after
    /// it, and every name handed out is kept in <see cref="Written"/>.</summary>
    private string NextOutputFile()
    {
        // The first job takes the redirect name as given; the third of "out.prn" becomes "out
        // (3).prn" in the same folder.
        var number = Interlocked.Increment(ref _redirected);
        var file = number == 1
            ? RedirectTo!
            : Path.Combine(Path.GetDirectoryName(RedirectTo) ?? string.Empty,
                $"{Path.GetFileNameWithoutExtension(RedirectTo)} ({number}){Path.GetExtension(RedirectTo)}");
        // Written is locked because NextOutputFile can run on several threads at once.
        lock (Written) Written.Add(file);
        return file;
    }

    /// <summary>
    /// Renders a WPF visual, scaled, into a GDI+ bitmap of the given size at the given
    /// resolution.
    /// </summary>
    private static Bitmap ToGdi(Visual visual, int width, int height, double scale, double dpi)
    {
        // The visual is hosted under a scale transform for the render and released afterwards.
        var host = new ContainerVisual { Transform = new ScaleTransform(scale, scale) };
        host.Children.Add(visual);

        var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        target.Render(host);
        // The visual is detached so it can be given a new parent again; a WPF visual takes only
        // one.
        host.Children.Clear();

        // Round-tripped through PNG to cross from WPF to GDI+.
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(target));
        using var stream = new MemoryStream();
        png.Save(stream);
        stream.Position = 0;
        using (var loaded = new Bitmap(stream))
        {
            // Copied because a Bitmap loaded from a stream needs that stream kept open; the copy
            // does not.
            var result = new Bitmap(loaded);
            result.SetResolution((float)dpi, (float)dpi);
            return result;
        }
    }

    private static PrintQueue? Find(LocalPrintServer server, string printerName)
    {
        using var queues = server.GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections]);
        PrintQueue? found = null;
        foreach (var queue in queues)
        {
            // Names compare ignoring case; only the first match is kept and every other queue is
            // disposed.
            if (found is null && string.Equals(queue.FullName, printerName, StringComparison.OrdinalIgnoreCase))
                found = queue; // Kept beyond the using; the caller disposes it.
            else
                queue.Dispose();
        }
        return found;
    }

    private static DeviceStatus Describe(PrintQueue queue)
    {
        // Refresh fetches current state; without it the properties are those from enumeration.
        queue.Refresh();
        // Order decides which message wins when several flags are set: offline first, then paper,
        // cover, pause and general errors.
        return queue switch
        {
            { IsOffline: true } or { IsNotAvailable: true } => new DeviceStatus(DeviceState.Offline, "is offline"),
            { IsOutOfPaper: true } => new DeviceStatus(DeviceState.Error, "is out of paper"),
            { IsPaperJammed: true } => new DeviceStatus(DeviceState.Error, "has a paper jam"),
            { IsDoorOpened: true } => new DeviceStatus(DeviceState.Error, "has its cover open"),
            { IsPaused: true } => new DeviceStatus(DeviceState.Error, "is paused in Windows"),
            { IsInError: true } => new DeviceStatus(DeviceState.Error, "reports an error"),
            { NeedUserIntervention: true } => new DeviceStatus(DeviceState.Error, "needs attention"),
            { IsOutOfMemory: true } => new DeviceStatus(DeviceState.Error, "is out of memory"),
            _ => new DeviceStatus(DeviceState.Ready, "ready"),
        };
    }

    /// <summary>
    /// Runs a print on a thread of its own in a single-threaded apartment, which WPF drawing
    /// needs, and shuts that thread's dispatcher down afterwards.
    /// </summary>
    private static Task RunOnStaThread(Action print, CancellationToken cancellationToken)
    {
        var done = new TaskCompletionSource(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancelling completes the task only; a print already running on the thread is not
        // stopped.
        cancellationToken.Register(() => done.TrySetCanceled(cancellationToken));

        var thread = new Thread(() =>
        {
            try
            {
                print();
                done.TrySetResult();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Failures are translated before they reach the awaiting caller; out of memory is
                // left to end the thread.
                done.TrySetException(PrintJobFailure.Of(ex));
            }
            finally
            {
                // Drawing may have created a dispatcher for this thread; shutting it down lets the
                // thread end.
                Dispatcher.CurrentDispatcher.InvokeShutdown();
            }
        })
        {
            // A background thread does not keep the process alive if the application closes
            // mid-print.
            IsBackground = true,
            Name = "Print job",
        };

        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }
}
