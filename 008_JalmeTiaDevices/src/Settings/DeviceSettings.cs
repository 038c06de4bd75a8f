using JalmeTia.Core.Plugins;

namespace JalmeTia.Devices.Settings;

/// <summary>
/// What one plug-in needs to be built: which one, and the options it offers. A device with no plug-in
/// chosen (a first start) is "not set up": the hub builds an UnconfiguredDevice for it.
/// </summary>
public abstract record DeviceSettings(string PluginId, PluginOptions Options)
{
    /// <summary>The plug-in identifier of a device that is not set up.</summary>
    public const string NotSetUpId = "";

    /// <summary>
    /// Each subclass fixes its kind, so the hub can look up the plug-in by kind and ID.
    /// </summary>
    public abstract DeviceKind Kind { get; }

    /// <summary>True when a plug-in is chosen; false for a device this shop has not set up.</summary>
    public bool IsSetUp => !string.IsNullOrEmpty(PluginId);
}

/// <summary>
/// Besides the options, this record also carries the printer's name and print path.
/// </summary>
public sealed record ReceiptPrinterSettings(string PluginId, PluginOptions Options, string PrinterName, ReceiptPrintPath PrintPath)
    : DeviceSettings(PluginId, Options)
{
    public override DeviceKind Kind => DeviceKind.ReceiptPrinter;
}
