using System.Globalization;
using System.Threading;
using JalmeTia.App.Infrastructure;
using JalmeTia.Core.Install;
using JalmeTia.Core.Reporting;
using JalmeTia.Devices;
using JalmeTia.Devices.Drawers;
using JalmeTia.Devices.Printing;

namespace JalmeTia.App;

/// <summary>Proves a printer from outside the register: "JalmeTia.App.exe --print-test &lt;printer&gt;"
/// sends the receipt test page straight to it, the way the register's receipt printer does (through
/// the driver, or with --raw as ESC/POS, or with --via-office on a Letter page), for the paper --paper
/// names. --test-page prints the report printer's test page, --kick opens the drawer on the printer,
/// --audit says how every queue on this computer stands, and --receipt asks for the receipt page
/// beside them. --out writes the jobs to that file instead of the printer, and --result writes what
/// happened to that file. Every step is also written to the printer log the register keeps
/// (<see cref="RegisterLog"/>). Exit code 0 = every job was taken, 1 = one was not.</summary>
internal static class PrintTest
{
    /// <summary>The printer log: what the register's printers and this test did, kept across runs.</summary>
    public static string LogPath => Path.Combine(ProgramIdentity.UserFolder(), "printers.log");

    private static readonly Lock LogGate = new();

    public static async Task<int> RunAsync(string[] args)
    {
        var printer = args[1];
        var lines = new List<string>();
        void Say(string line)
        {
            lines.Add(line);
            RegisterLog("Print test", line);
        }
        var system = new WindowsPrintSystem { RedirectTo = Value(args, "--out"), Trace = Say };
        var paper = ReceiptPaper.Named(Value(args, "--paper") ?? ReceiptPaper.Mm80.Name);
        var now = DateTimeOffset.Now;
        var ok = true;

        if (args.Contains("--audit"))
            foreach (var queue in system.List())
                Say($"{queue}: {Describe(system.Check(queue))}");
        Say($"{printer}: {Describe(system.Check(printer))}");

        // The receipt page is the test unless only the other steps were asked for.
        if (args.Contains("--receipt") || !args.Any(a => a is "--test-page" or "--kick" or "--audit"))
        {
            var receipt = TestPages.Receipt(printer, paper, now);
            var job = new PrintJob(printer, "Printer test page");
            ok &= await Step($"the receipt test page ({paper.Name})", () =>
                args.Contains("--raw") ? system.SendRawAsync(job, EscPos.Encode(receipt, EscPos.LogoDots(paper)))
                : args.Contains("--via-office") ? system.PrintReceiptOnPageAsync(job, receipt, paper, OfficeReceipt.Heading)
                : system.PrintReceiptAsync(job, receipt, paper));
        }
        if (args.Contains("--test-page"))
            ok &= await Step("the report test page", () => system.PrintReportAsync(new PrintJob(printer, "Printer test page"),
                ReportPageLayout.Paginate(TestPages.Report(printer, now))));
        // The pulse a receipt printer sends when its drawer settings are left as they come.
        if (args.Contains("--kick"))
            ok &= await Step("the drawer kick", () => system.SendRawAsync(new PrintJob(printer, "Open drawer"),
                DrawerKick.Bytes(KickCommand.EscP, DrawerPin.Pin2, 50, 500)));

        lines.Add(ok ? "RESULT: OK" : "RESULT: FAILED");
        if (Value(args, "--result") is { } result) File.WriteAllLines(result, lines);
        foreach (var line in lines) Console.WriteLine(line);
        return ok ? 0 : 1;

        // A step that fails is said, and the steps after it still run.
        async Task<bool> Step(string what, Func<Task> print)
        {
            try
            {
                await print();
                Say($"{what}: sent");
                return true;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Say($"{what}: not printed - {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>This computer's printers as the register prints on them, every step of a print written
    /// to the printer log.</summary>
    public static IPrintSystem RealPrinters(WindowsPrintSystem printers)
    {
        ArgumentNullException.ThrowIfNull(printers);
        return new WindowsPrintSystem { RedirectTo = printers.RedirectTo, Trace = line => RegisterLog("Windows printing", line) };
    }

    /// <summary>Adds one line to the printer log. A log that cannot be written loses the line; the
    /// print it tells of goes on.</summary>
    public static void RegisterLog(string source, string line)
    {
        try
        {
            lock (LogGate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, string.Create(CultureInfo.InvariantCulture,
                    $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss}  {source}  {line}{Environment.NewLine}"));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>The value after <paramref name="option"/>, or null when it is not given or has none.</summary>
    private static string? Value(string[] args, string option)
    {
        var at = Array.IndexOf(args, option);
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
    }

    private static string Describe(DeviceStatus status) => $"{status.State}, {status.Message}";
}
