namespace JalmeTia.Devices.Fakes;

/// <summary>
/// The printers the simulator reports as installed: a receipt printer, an office one and a PDF writer.
/// </summary>
public sealed class FakeInstalledPrinters : IInstalledPrinters
{
    /// <summary>
    /// The list is fixed; the same three names come back on every call.
    /// </summary>
    public IReadOnlyList<string> List() => ["Receipt printer (simulated)", "Office printer (simulated)", "Microsoft Print to PDF"];
}
