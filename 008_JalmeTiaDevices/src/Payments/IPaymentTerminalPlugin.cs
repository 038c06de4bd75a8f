using JalmeTia.Core.Payments;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Devices.Payments;

/// <summary>
/// <b>A card-machine integration - subkind: payment terminal.</b> It states its behaviour
/// account and may give the settings page its own setup wording.
/// </summary>
public interface IPaymentTerminalPlugin : IDevicePlugin
{
    /// <summary>The integration's behaviour account: how refunds, lost answers, partial approvals and fees are handled, and whether a test pass is offered.</summary>
    PaymentCapabilities Capabilities { get; }

    /// <summary>A payment terminal offers the Test button exactly when its capabilities say it has a test.</summary>
    bool IDevicePlugin.OffersTest => Capabilities?.HasTest ?? false;

    /// <summary>The integration's own words for its setup on the settings page; <c>null</c> when it has none.</summary>
    public string? SetupHint() => null;
}
