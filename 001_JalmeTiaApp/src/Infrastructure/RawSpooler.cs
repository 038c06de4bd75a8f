using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using JalmeTia.Devices.Printing;

namespace JalmeTia.App.Infrastructure;

/// <summary>Bytes straight to a print queue, past the driver's drawing (the RAW data type), and a
/// device's answer read back over the queue's own connection.</summary>
public static class RawSpooler
{
    /// <summary>Spools <paramref name="bytes"/> as one RAW document, to the job's output file when it names one.</summary>
    public static void Send(PrintJob job, byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(bytes);
        var printer = Open(job.PrinterName);
        try { Write(printer, job.JobName, job.OutputFile, bytes); }
        finally { ClosePrinter(printer); }
    }

    /// <summary>Sends <paramref name="query"/> and reads up to <paramref name="replyLength"/> bytes of the
    /// answer, for no longer than <paramref name="wait"/>; what arrived by then is the answer.</summary>
    public static byte[] Query(PrintJob job, byte[] query, int replyLength, TimeSpan wait)
    {
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(query);
        var printer = Open(job.PrinterName);
        try
        {
            Write(printer, job.JobName, null, query);
            var reply = new byte[replyLength];
            var read = 0;
            var clock = Stopwatch.StartNew();
            while (read < replyLength && clock.Elapsed < wait)
            {
                var chunk = new byte[replyLength - read];
                if (!ReadPrinter(printer, chunk, chunk.Length, out var got)) break;
                chunk.AsSpan(0, got).CopyTo(reply.AsSpan(read));
                read += got;
                // Nothing yet: the device is given a moment before it is asked again.
                if (got == 0) Thread.Sleep(50);
            }
            return reply[..read];
        }
        finally { ClosePrinter(printer); }
    }

    private static IntPtr Open(string printerName)
    {
        if (!OpenPrinter(printerName, out var printer, IntPtr.Zero))
            throw PrintJobFailure.Of(new Win32Exception(Marshal.GetLastWin32Error()));
        return printer;
    }

    private static void Write(IntPtr printer, string jobName, string? outputFile, byte[] bytes)
    {
        var document = new DocInfo { Name = jobName, OutputFile = outputFile, DataType = "RAW" };
        if (StartDocPrinter(printer, 1, ref document) == 0)
            throw PrintJobFailure.Of(new Win32Exception(Marshal.GetLastWin32Error()));
        try
        {
            if (!StartPagePrinter(printer)
                || !WritePrinter(printer, bytes, bytes.Length, out var written)
                || !EndPagePrinter(printer))
                throw PrintJobFailure.Of(new Win32Exception(Marshal.GetLastWin32Error()));
            if (written != bytes.Length)
                throw PrintJobFailure.Of(new Win32Exception($"only {written} of {bytes.Length} bytes reached the queue"));
        }
        finally { EndDocPrinter(printer); }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo
    {
        public string Name;
        public string? OutputFile;
        public string DataType;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenPrinterW")]
    private static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "StartDocPrinterW")]
    private static extern int StartDocPrinter(IntPtr printer, int level, ref DocInfo document);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ReadPrinter(IntPtr printer, byte[] buffer, int count, out int read);
}
