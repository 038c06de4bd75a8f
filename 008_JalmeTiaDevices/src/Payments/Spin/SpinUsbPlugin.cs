using System.Net.Http;
using JalmeTia.Core.Plugins;
using JalmeTia.Core.Security;
using JalmeTia.Devices.Printing;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Devices.Payments.Spin;

/// <summary>
/// The Dejavoo SPIn terminal on its USB cable: the same machine as <see cref="SpinPlugin"/>,
/// set to SPIn Mode USB in the iPOSpays portal, spoken to over the COM port the cable makes.
/// Input: <c>Dejavoo SPIn (USB cable)</c>. It also drives the cable behind the cloud plugin's
/// USB fallback.
/// </summary>
public sealed class SpinUsbPlugin : IPaymentTerminalPlugin, IDisposable
{
    public const string PluginId = "dejavoo-spin-usb";

    public const string ChoiceLabel = "Dejavoo SPIn (USB cable)";

    public static readonly PluginOptionDescriptor PortOption = new(
        "usb-port", "COM port", PluginOptionType.Text, string.Empty, null,
        "The COM port the terminal's USB cable makes on this computer (COM3, say), for a terminal set to "
            + "SPIn Mode USB in the iPOSpays portal.");

    private readonly HttpMessageHandler? _handler;
    private HttpClient? _http;

    /// <summary>
    /// <paramref name="handler"/> carries the processor's reports (iPOSpays); a test can pass one in.
    /// </summary>
    public SpinUsbPlugin(ISecretProtector secrets, DeviceLog? log = null, ISpinUsbPorts? usbPorts = null,
        HttpMessageHandler? handler = null)
    {
        ArgumentNullException.ThrowIfNull(secrets);
        Secrets = secrets;
        Log = log ?? DeviceLog.None;
        Ports = usbPorts ?? new SystemSpinUsbPorts();
        _handler = handler;
    }

    public string Id => PluginId;

    public string DisplayName => ChoiceLabel;

    public DeviceKind Kind => DeviceKind.PaymentTerminal;

    public IReadOnlyList<PluginOptionDescriptor> Options { get; } =
    [
        PortOption, SpinPlugin.TpnOption, SpinPlugin.AuthKeyOption, SpinPlugin.TimeoutOption,
        SpinBatchOptions.SharedOption,
        SpinBatchOptions.ApiKeyOption, SpinBatchOptions.SecretKeyOption,
    ];

    /// <summary>The cable does all the cloud does: the same account.</summary>
    public PaymentCapabilities Capabilities => SpinPlugin.TerminalCapabilities;

    internal ISecretProtector Secrets { get; }

    internal DeviceLog Log { get; }

    /// <summary>The ports the cable is looked for on.</summary>
    internal ISpinUsbPorts Ports { get; }

    /// <summary>The processor's reports' client, made when first needed and disposed with the plugin.</summary>
    internal HttpClient Http => _http ??= new HttpClient(_handler ?? new SocketsHttpHandler { AllowAutoRedirect = false }, disposeHandler: true)
    {
        Timeout = Timeout.InfiniteTimeSpan,
    };

    /// <summary>Makes a new nonce for each attempt's reference.</summary>
    public Func<string> Nonce { get; init; } = SpinReference.NewNonce;

    /// <summary>Waits - between the status reads after a lost answer.</summary>
    public Func<TimeSpan, CancellationToken, Task> Wait { get; init; } = Task.Delay;

    /// <summary>How long one step that waits on no customer (a status read, a void, a summary) waits for its answer.</summary>
    public TimeSpan StepTimeout { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>How many times a lost answer's status is read (spaced by <see cref="StatusSpacing"/>).</summary>
    public int StatusTries { get; init; } = 3;

    /// <summary>The wait between status reads - see <see cref="StatusTries"/>.</summary>
    public TimeSpan StatusSpacing { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How long a card's answer is waited for; none set waits the customer's time the terminal
    /// was given.
    /// </summary>
    public TimeSpan? AnswerLimit { get; init; }

    /// <summary>
    /// The settings must be PaymentTerminalSettings; any other type throws ArgumentException.
    /// </summary>
    public IDevice Create(DeviceSettings settings)
    {
        if (settings is not PaymentTerminalSettings terminal)
        {
            throw new ArgumentException(DisplayName + " needs PaymentTerminalSettings.", nameof(settings));
        }
        var options = terminal.Options;
        var tpn = options.Get(SpinPlugin.TpnOption).Trim();
        var key = options.GetSecret(SpinPlugin.AuthKeyOption, Secrets);
        var (reports, error) = SpinBatchOptions.Reports(options, Secrets, Http, false, tpn, Log, StepTimeout, Wait);
        return new SpinUsbTerminal(this, options.Get(PortOption), key.State == SecretState.Set ? key.Value!.Trim() : string.Empty, tpn,
            (int)Math.Clamp(options.GetNumber(SpinPlugin.TimeoutOption), 30m, 600m))
        {
            Reports = reports,
            ReportsError = error,
            SharedByRegisters = options.GetBool(SpinBatchOptions.SharedOption),
        };
    }

    /// <summary>Closes the processor's reports' client, if one was made.</summary>
    public void Dispose() => _http?.Dispose();
}
