/*
 * Handles card payments for registers that use a card machine the register does not talk to. Every
 * payment and refund request is answered at once with a Declined outcome carrying a message for
 * the cashier, the status is fixed as ready, and no status change is ever raised. A nested plug-in
 * offers it under a fixed ID and builds it only from PaymentTerminalSettings.
 */
using JalmeTia.Core.Sales;
using JalmeTia.Devices.Payments;
using JalmeTia.Devices.Printing;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Devices;

public sealed class SeparateCardMachine : IPaymentTerminal
{
    public const string PluginId = "separate-card-machine";
    public const string ChoiceLabel = "Separate card machine (the cashier types the amount into it)";
    public const string NotThroughTheInterface = "this register uses a separate card machine, and nothing is sent to it: the payment screen shows the amount to type into it";
    public const string NoTerminalToRefund = "that card was paid on a card terminal, and this register now uses a separate card machine - give it back in cash";


    public DeviceKind Kind => DeviceKind.PaymentTerminal;
    public string DisplayName => "Separate card machine";
    public bool IsSeparateMachine => true;

    /// <summary>
    /// The accessors discard handlers, so subscribing, as the hub does, is harmless and nothing
    /// ever fires.
    /// </summary>
    public event EventHandler? StatusChanged { add { } remove { } }

    public static IPaymentTerminalPlugin Plugin { get; } = new SeparateCardMachinePlugin();

    /// <summary>
    /// Every register-driven feature is off, because the register never takes part in the card
    /// transaction.
    /// </summary>
    public static PaymentCapabilities MachineCapabilities { get; } = new(
        RefundsFromRegister: false,
        RechecksLostAnswers: false,
        PartialApprovals: PartialApprovalRule.Never,
        Fees: FeeRule.Never,
        HasTest: false);

    /// <summary>
    /// Nothing is sent and the token is not consulted; the outcome is completed before it is
    /// returned.
    /// </summary>
    public Task<PaymentOutcome> RequestPaymentAsync(PaymentRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult<PaymentOutcome>(new PaymentOutcome.Declined(NotThroughTheInterface));

    /// <summary>
    /// The message sends the cashier to cash, which agrees with RefundsFromRegister being false.
    /// </summary>
    public Task<PaymentOutcome> RequestRefundAsync(RefundRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult<PaymentOutcome>(new PaymentOutcome.Declined(NoTerminalToRefund));

    /// <summary>Always ready - there is no separate machine's online state to check here.</summary>
    public DeviceStatus Status { get; } = new(DeviceState.Ready, "separate machine (the cashier types the amount into it)");

    sealed class SeparateCardMachinePlugin : IPaymentTerminalPlugin
    {
        public string Id => PluginId;
        public PaymentCapabilities Capabilities => MachineCapabilities;
        public string DisplayName => ChoiceLabel;
        public DeviceKind Kind => DeviceKind.PaymentTerminal;

        /// <summary>
        /// With no options, the hub has no developer-only options to strip.
        /// </summary>
        public IReadOnlyList<Core.Plugins.PluginOptionDescriptor> Options { get; } = [];

        public IDevice Create(DeviceSettings settings)
        {
            // Any other kind of settings throws; the contents are not read, since the machine
            // takes no options.
            if (settings is not PaymentTerminalSettings)
                throw new ArgumentException($"{DisplayName} needs {nameof(PaymentTerminalSettings)}.", nameof(settings));
            return new SeparateCardMachine();
        }
    }
}
