namespace JalmeTia.ViewModels.Setup;

using JalmeTia.Core.Reporting;
using JalmeTia.Devices;

/// <summary>A printer setup can print on: its name, which one it is, and how a document is printed on it.</summary>
public sealed record SetupPrinter(
    string Name,
    string Which,
    System.Func<ReportDocument, System.Threading.Tasks.Task<DeviceResult>> Print);
