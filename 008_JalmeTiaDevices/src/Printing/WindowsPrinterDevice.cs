using System.Globalization;

namespace JalmeTia.Devices.Printing;

/// <summary>
/// What the printers on the operating system's queues share: the queue they print on, its
/// state as the print system last told it, and one way of running a job - bounded in time and
/// never thrown out of. A problem comes back as a failed <see cref="DeviceResult"/>, is logged,
/// and stays on <see cref="Status"/> until a job goes through.
/// </summary>
public abstract class WindowsPrinterDevice : IDevice
{
    /// <summary>How long a job gets to reach the queue when no other bound is given.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    private readonly TimeSpan _timeout;
    private DeviceStatus _status;

    protected WindowsPrinterDevice(DeviceKind kind, string displayName, string? printerName,
        IPrintSystem system, DeviceLog? log, TimeSpan? timeout)
    {
        ArgumentNullException.ThrowIfNull(system);
        Kind = kind;
        DisplayName = displayName;
        PrinterName = printerName?.Trim() ?? string.Empty;
        PrintSystem = system;
        Log = log ?? DeviceLog.None;
        _timeout = timeout ?? DefaultTimeout;
        // The queue is not asked until the first job, so building the devices never waits on the
        // print system.
        _status = new DeviceStatus(DeviceState.Ready,
            PrinterName.Length > 0 ? "ready" : "prints on the computer's default printer");
    }

    public DeviceKind Kind { get; }

    public string DisplayName { get; }

    public DeviceStatus Status => _status;

    public event EventHandler? StatusChanged;

    /// <summary>The queue jobs go to; empty when they go to the default printer.</summary>
    public string PrinterName { get; }

    protected IPrintSystem PrintSystem { get; }

    protected DeviceLog Log { get; }

    /// <summary>The name this printer's lines carry in the log.</summary>
    protected string LogName => DisplayName;

    /// <summary>Asks the print system how the queue is, and keeps the answer.</summary>
    protected DeviceStatus Refresh()
    {
        var status = PrintSystem.Check(PrinterName);
        SetStatus(status);
        return status;
    }

    /// <summary>Keeps <paramref name="status"/>; StatusChanged is raised only when it differs.</summary>
    protected void SetStatus(DeviceStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        if (status == _status)
        {
            return;
        }
        _status = status;
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A job for this printer's queue.</summary>
    protected PrintJob Job(string jobName) => new(PrinterName, jobName);

    /// <summary>
    /// A job that did not print: logged, kept on <see cref="Status"/>, and said as one sentence,
    /// e.g. "Receipt printer: receipt 1042 was not printed - TM-T20 is out of paper."
    /// </summary>
    protected DeviceResult Failed(string what, DeviceState state, string? message)
    {
        var problem = string.IsNullOrWhiteSpace(message) ? "has a problem it does not name" : message;
        SetStatus(new DeviceStatus(state, problem));
        Log.Write(LogName, $"{what}: not printed - {Where} {problem}");
        return DeviceResult.Failed($"{DisplayName}: {what} was not printed - {Where} {problem}.");
    }

    /// <summary>
    /// Runs one job within the time bound. A job the print system takes sets the printer ready
    /// again; a printer problem, a queue that does not take the job in time, or any other failure
    /// comes back through <see cref="Failed"/>. Only the caller's own cancellation is thrown.
    /// </summary>
    /// <param name="logged">The log line's subject, when it says more than <paramref name="what"/>.</param>
    protected async Task<DeviceResult> RunAsync(string what, Func<CancellationToken, Task> job,
        CancellationToken cancellationToken, string? logged = null)
    {
        ArgumentNullException.ThrowIfNull(job);
        using var bound = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bound.CancelAfter(_timeout);
        try
        {
            await job(bound.Token).ConfigureAwait(false);
        }
        catch (PrinterProblemException problem)
        {
            return Failed(what, problem.State, problem.Message);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Failed(what, DeviceState.Offline, string.Create(CultureInfo.InvariantCulture,
                $"did not take the job within {_timeout.TotalSeconds:0} seconds"));
        }
        catch (Exception ex) when (ex is not (OutOfMemoryException or OperationCanceledException))
        {
            return Failed(what, DeviceState.Error, "could not be printed on: " + ex.Message);
        }

        SetStatus(new DeviceStatus(DeviceState.Ready, "ready"));
        Log.Write(LogName, $"{logged ?? what}: sent to {Where}");
        return DeviceResult.Ok($"{char.ToUpperInvariant(what[0])}{what[1..]} sent to {Where}.");
    }

    /// <summary>The queue as a sentence names it.</summary>
    private string Where => PrinterName.Length > 0 ? PrinterName : "the default printer";
}
