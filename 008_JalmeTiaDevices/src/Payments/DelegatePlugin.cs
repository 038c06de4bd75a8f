/*
 * Adapts a delegate into a payment-terminal plugin that holds fixed descriptive data and builds
 * devices only from one settings type.
 */
using JalmeTia.Core.Plugins;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Devices.Payments;

/// <summary>
/// A device plugin that builds its device through a delegate.
/// </summary>
public sealed class DelegatePlugin<TSettings> : IPaymentTerminalPlugin where TSettings : DeviceSettings
{
    private readonly Func<TSettings, IDevice> create;

    public DelegatePlugin(string id, string displayName, DeviceKind kind, IReadOnlyList<PluginOptionDescriptor> options, Func<TSettings, IDevice> create)
    {
        this.create = create;
        Id = id;
        DisplayName = displayName;
        Kind = kind;
        Options = options;
    }

    /// <summary>
    /// Capabilities and IsSimulated are set only by an object initializer at construction.
    /// </summary>
    public PaymentCapabilities Capabilities { get; init; }
    public string Id { get; }
    public string DisplayName { get; }
    public DeviceKind Kind { get; }
    public IReadOnlyList<PluginOptionDescriptor> Options { get; }
    public bool IsSimulated { get; init; }

    /// <summary>
    /// Settings of any other type throw ArgumentException naming the settings type it needs.
    /// </summary>
    public IDevice Create(DeviceSettings settings) => settings is TSettings typed ? create(typed)
        : throw new ArgumentException($"{DisplayName} needs {typeof(TSettings).Name}.", nameof(settings));
}
