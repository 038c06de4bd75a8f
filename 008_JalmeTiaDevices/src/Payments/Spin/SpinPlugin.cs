using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Plugins;
using JalmeTia.Core.Security;
using JalmeTia.Devices.Printing;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Devices.Payments.Spin;

/// <summary>
/// The Dejavoo SPIn cloud plugin: the terminal in the shop, contacted over
/// Dejavoo's cloud - no cable from the register. Input: <c>Dejavoo SPIn
/// (cloud)</c>.
/// </summary>
/// <remarks>
/// Where a USB fallback port is set, a card Dejavoo's cloud could not reach
/// goes over the terminal's cable instead, through <see cref="SpinFallbackTerminal"/>.
/// </remarks>
public sealed class SpinPlugin : IPaymentTerminalPlugin, IDisposable
{
    public const string PluginId = "dejavoo-spin-cloud";

    public const string ChoiceLabel = "Dejavoo SPIn (cloud)";

    public const string Live = "Live";

    public const string Sandbox = "Sandbox";

    /// <summary>
    /// The cloud host per server.
    /// </summary>
    public static readonly Uri LiveHost = new("https://spinpos.net/");

    public static readonly Uri SandboxHost = new("https://test.spinpos.net/");

    public static readonly PluginOptionDescriptor ServerOption = new(
        "server", "Server", PluginOptionType.Choice, "Live", ["Live", "Sandbox"],
        "Live charges real cards. Sandbox is Dejavoo's test service, for a "
            + "sandbox TPN: nothing is charged.");

    public static readonly PluginOptionDescriptor TpnOption = new(
        "tpn", "TPN", PluginOptionType.Text, "",
        Help: "The terminal's TPN (10 to 12 letters or digits), from the shop's "
            + "Dejavoo merchant portal, where SPIn is turned on in Cloud mode.");

    public static readonly PluginOptionDescriptor AuthKeyOption = new(
        "auth-key", "Auth key", PluginOptionType.Secret, "",
        Help: "The 10-character Auth key the merchant portal shows beside the "
            + "TPN. Kept sealed on this register; never shown again.");

    public static readonly PluginOptionDescriptor IsvIdOption = new(
        "isv-id", "ISV ID", PluginOptionType.Text, "",
        Help: "The software maker's ID from Dejavoo (up to 16 characters), once "
            + "one is issued. Leave it empty until then.");

    public static readonly PluginOptionDescriptor TimeoutOption = new(
        "timeout-seconds", "Customer time (seconds)", PluginOptionType.Number, "120",
        Help: "How long the terminal waits for the customer's card, 30 to 600 "
            + "seconds. The register waits 30 seconds longer for the answer, then asks "
            + "Dejavoo what happened.");

    public static readonly PluginOptionDescriptor UsbFallbackOption = new(
        "usb-fallback-port", "USB fallback COM port", PluginOptionType.Text, "",
        Help: "Empty: none. The COM port of the terminal's USB cable, for a "
            + "terminal set to SPIn Mode Cloud with USB Fallback in the iPOSpays "
            + "portal: when Dejavoo's cloud cannot reach the terminal, the same "
            + "payment goes over the cable instead.");

    public static PaymentCapabilities TerminalCapabilities { get; } = new(
        RefundsFromRegister: true,
        RechecksLostAnswers: true,
        PartialApprovals: PartialApprovalRule.Kept,
        Fees: FeeRule.Booked,
        HasTest: true)
    {
        VoidsFromRegister = true,
        ClosesBatch = true,
    };

    /// <summary>
    /// This one client is shared by every terminal this plugin creates and is disposed with the
    /// plugin. The terminals must not dispose it themselves.
    /// </summary>
    private readonly HttpClient _http;
    private SpinUsbPlugin? _fallback;

    /// <summary>
    /// A test can pass in a handler; the client disposes that handler too.
    /// </summary>
    public SpinPlugin(ISecretProtector secrets, DeviceLog? log = null,
        HttpMessageHandler? handler = null, ISpinUsbPorts? usbPorts = null)
    {
        ArgumentNullException.ThrowIfNull(secrets);
        Secrets = secrets;
        Log = log ?? DeviceLog.None;
        UsbPorts = usbPorts ?? new SystemSpinUsbPorts();
        var socketHandler = handler ?? new SocketsHttpHandler
        {
            // No redirects: a redirect would re-send the POST to a host the
            // card data was never meant for.
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(15),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            SslOptions = new SslClientAuthenticationOptions
            {
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            },
        };
        // No HttpClient-level timeout: the driver's windows are its own (one
        // step's, the checks', the close's, the totals') - a client timeout
        // would sit under the long ones and abandon a running answer.
        _http = new HttpClient(socketHandler, disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
    }

    public string Id => PluginId;

    public string DisplayName => ChoiceLabel;

    public DeviceKind Kind => DeviceKind.PaymentTerminal;

    public IReadOnlyList<PluginOptionDescriptor> Options { get; } =
    [
        ServerOption, TpnOption, AuthKeyOption, IsvIdOption, TimeoutOption,
        UsbFallbackOption,
        SpinBatchOptions.SharedOption,
        SpinBatchOptions.ApiKeyOption, SpinBatchOptions.SecretKeyOption,
    ];

    public PaymentCapabilities Capabilities => TerminalCapabilities;

    internal ISecretProtector Secrets { get; }

    internal DeviceLog Log { get; }

    internal HttpClient Http => _http;

    /// <summary>The USB cable's ports.</summary>
    internal ISpinUsbPorts UsbPorts { get; }

    /// <summary>
    /// The cable driver behind the fallback, built once with this plugin's
    /// nonce, waits and status reads.
    /// </summary>
    private SpinUsbPlugin Fallback => _fallback ??= new SpinUsbPlugin(Secrets, Log, UsbPorts)
    {
        Nonce = Nonce,
        Wait = Wait,
        StepTimeout = StepTimeout,
        StatusTries = StatusTries,
        StatusSpacing = StatusSpacing,
        AnswerLimit = FallbackAnswerLimit,
    };

    /// <summary>Makes a new nonce for each SPIn attempt's reference.</summary>
    public Func<string> Nonce { get; init; } = SpinReference.NewNonce;

    /// <summary>Waits - the terminal's status polling's.</summary>
    public Func<TimeSpan, CancellationToken, Task> Wait { get; init; } = Task.Delay;

    /// <summary>The cable driver's per-attempt window.</summary>
    public TimeSpan StepTimeout { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>
    /// How long a fallback attempt over the cable waits for the card's status;
    /// none set leaves the cable driver's own.
    /// </summary>
    public TimeSpan? FallbackAnswerLimit { get; init; }

    /// <summary>How many times a ready answer's status check reads (spaced by <see cref="StatusSpacing"/>).</summary>
    public int StatusTries { get; init; } = 3;

    /// <summary>The wait between status reads - see <see cref="StatusTries"/>.</summary>
    public TimeSpan StatusSpacing { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The settings must be PaymentTerminalSettings; any other type throws ArgumentException.
    /// </summary>
    public IDevice Create(DeviceSettings settings)
    {
        if (settings is not PaymentTerminalSettings terminal)
        {
            throw new ArgumentException(DisplayName + " needs PaymentTerminalSettings.", nameof(settings));
        }
        var cloud = new SpinTerminal(terminal, this);
        // A port made up only of spaces trims to empty and means no fallback.
        string port = terminal.Options.Get(UsbFallbackOption).Trim();
        // No cable named, or no account: the bare cloud driver.
        return port.Length is 0 || cloud.Account is not { } account
            ? cloud
            : new SpinFallbackTerminal(cloud,
                // The cable's window: the customer's time plus the margin.
                new SpinUsbTerminal(Fallback, port, account.AuthKey, account.Tpn,
                    cloud.TimeoutSeconds + (int)Margin.TotalSeconds),
                Nonce, Log);
    }

    /// <summary>
    /// Added to the customer's time for the cable fallback's window.
    /// </summary>
    public TimeSpan Margin { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Disposing also closes the handler, which shuts the pooled connections for every terminal
    /// made by this plugin.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
