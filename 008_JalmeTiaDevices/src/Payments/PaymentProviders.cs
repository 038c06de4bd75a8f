using JalmeTia.Core.Security;
using JalmeTia.Devices.Payments.Spin;
using JalmeTia.Devices.Printing;

namespace JalmeTia.Devices.Payments;

/// <summary>
/// The factory that turns device configuration into the app's payment terminal plugins.
/// </summary>
/// <remarks>
/// <para>
/// This factory is the single place the payment terminal plugins are enumerated, in a fixed
/// order: the separate-card machine first, then the SPIN WiFi terminal, then the SPIN USB terminal.
/// </para>
/// <para>
/// Every plugin is built around the SAME <see cref="ISecretProtector"/>.
/// </para>
/// </remarks>
public static class PaymentProviders
{
    /// <summary>The production set of payment terminal plugins, in registration order.</summary>
    /// <remarks>
    /// SPIN is registered twice on purpose: <see cref="SpinPlugin"/> is the WiFi
    /// terminal, <see cref="SpinUsbPlugin"/> is the same machine wired over USB.
    /// </remarks>
    public static IReadOnlyList<IPaymentTerminalPlugin> All(ISecretProtector secrets, DeviceLog? log = null, HttpMessageHandler? handler = null, ISpinUsbPorts? usbPorts = null)
    {
        // Only the protector is required; log, handler and USB ports may be null and are passed
        // through as given.
        ArgumentNullException.ThrowIfNull(secrets);

        // The order is part of the contract: the separate card machine always comes first, then
        // the WiFi SPIN plugin, then the USB one; AllForTests must keep the same order.
        return
        [
            SeparateCardMachine.Plugin,
            new SpinPlugin(secrets, log, handler, usbPorts),
            new SpinUsbPlugin(secrets, log, usbPorts, handler),
        ];
    }

    /// <summary>Test composition: the SPIN plugins' I/O seams and usbPorts are injected, nothing opens a socket.</summary>
    /// <remarks>
    /// <c>AllForTests</c> builds the SAME list as <see cref="All"/> — the separate-card
    /// machine first, then the two SPIN plugins, same order — and swaps the
    /// plugins' timing seams: the waiting one as a pass-through, every
    /// other timing one shortened or zeroed.
    /// </remarks>
    internal static IReadOnlyList<IPaymentTerminalPlugin> AllForTests(ISecretProtector secrets, HttpMessageHandler handler, ISpinUsbPorts usbPorts)
    {
        // The test list takes no log and requires a handler and USB ports, so every SPIN call goes
        // through the injected seams rather than real I/O.
        ArgumentNullException.ThrowIfNull(secrets);
        ArgumentNullException.ThrowIfNull(handler);
        ArgumentNullException.ThrowIfNull(usbPorts);

        // Wait completes at once and spacing and margin are zero, so polling loops run back to
        // back, while the 200 ms answer and step bounds stop a silent fake from hanging a test.
        return
        [
            SeparateCardMachine.Plugin,
            new SpinPlugin(secrets, null, handler, usbPorts)
            {
                Wait = (_, _) => Task.CompletedTask,
                StatusSpacing = TimeSpan.Zero,
                Margin = TimeSpan.Zero,
                FallbackAnswerLimit = TimeSpan.FromMilliseconds(200),
            },
            // The USB brand, handler-backed exactly like production.
            new SpinUsbPlugin(secrets, null, usbPorts, handler)
            {
                Wait = (_, _) => Task.CompletedTask,
                StatusSpacing = TimeSpan.Zero,
                AnswerLimit = TimeSpan.FromMilliseconds(200),
                // The USB plugin's own wire bound, shortened for tests.
                StepTimeout = TimeSpan.FromMilliseconds(200),
            },
        ];
    }
}
