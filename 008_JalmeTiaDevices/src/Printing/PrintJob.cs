namespace JalmeTia.Devices.Printing
{
    /// <summary>
    /// What to print it on, what to call the job, and, optionally, a file to print to.
    /// </summary>
    public sealed record PrintJob(string PrinterName, string JobName, string? OutputFile = null);
}
