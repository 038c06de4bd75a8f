using JalmeTia.Core.Plugins;
using JalmeTia.Devices.Drawers;
using JalmeTia.Devices.Fakes;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Devices.Printing;

// One plugin per print path, not one printer with the path picked in a box.
/// <summary>A Windows printer carrying one print path as its identity.</summary>
internal sealed class ReceiptPathPlugin(
    string id, string displayName, ReceiptPrintPath path,
    IReadOnlyList<PluginOptionDescriptor> options,
    Func<ReceiptPrinterSettings, IDevice> create) : IDevicePlugin, IFixedReceiptPath
{
    public string Id { get; } = id;
    public string DisplayName { get; } = displayName;
    public DeviceKind Kind => DeviceKind.ReceiptPrinter;
    public IReadOnlyList<PluginOptionDescriptor> Options { get; } = options;
    /// <summary>
    /// The path is fixed when the plugin is built, so the two plugins over one queue never share a
    /// path.
    /// </summary>
    public ReceiptPrintPath Path { get; } = path;

    /// <summary>
    /// The settings must be receipt printer settings; any other kind throws, naming this plugin so
    /// the message shows which path was given the wrong settings.
    /// </summary>
    public IDevice Create(DeviceSettings settings) =>
        settings is ReceiptPrinterSettings s ? create(s) :
        throw new ArgumentException($"{DisplayName} needs receipt printer settings.", nameof(settings));
}
