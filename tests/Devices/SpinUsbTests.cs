/*
 * Runs the Spin USB payment terminal against a simulator that plays a chosen scenario and records
 * every request it receives. Terminal creates the USB plugin from the provider list, with port
 * COM9 and a sealed auth key. Each test checks the outcome type and the requests the terminal
 * sent: sales, follow-ups after lost answers or a pulled cable, fees, partial approvals, declines,
 * voids, and totals with a batch close. Two further tests cover the cloud plugin falling back to
 * the USB port when the cloud reports the terminal not connected, and a port that fails to open.
 */
using System.Net;
using JalmeTia.Core.Plugins;
using JalmeTia.Core.Security;
using JalmeTia.Devices;
using JalmeTia.Devices.Payments;
using JalmeTia.Devices.Payments.Spin;
using JalmeTia.Devices.Settings;

namespace JalmeTia.Tests.Devices;

/// <summary>The Dejavoo terminal on its USB cable, against the simulator that answers as the terminal does.</summary>
public sealed class SpinUsbTests
{
    /// <summary>
    /// Mutable so a test can move the simulator's clock, because Simulator hands over a lambda that
    /// reads this field on every call.
    /// </summary>
    private DateTimeOffset _now = new(2026, 3, 14, 12, 0, 0, TimeSpan.Zero);

    private sealed class Sealer : ISecretProtector
    {
        /// <summary>
        /// Protect adds the sealed: prefix, and Unprotect strips those seven characters or returns
        /// null when the prefix is absent.
        /// </summary>
        public string Protect(string plaintext) => "sealed:" + plaintext;
        public string Unprotect(string stored) => stored.StartsWith("sealed:", StringComparison.Ordinal) ? stored[7..] : null!;
    }

    /// <summary>The USB plugin as the program lists it, over the simulator's port COM9.</summary>
    private SpinUsbTerminal Terminal(SpinUsbSimulator simulator)
    {
        var secrets = new Sealer();
        var plugin = PaymentProviders.AllForTests(secrets, new SocketsHttpHandler(), simulator).OfType<SpinUsbPlugin>().Single();
        // The auth key is stored sealed, in the form the plugin receives it from settings.
        var options = PluginOptions.Empty.With("usb-port", "COM9").With("tpn", "TPN000123456").With("auth-key", secrets.Protect("AUTH123456"));
        return Assert.IsType<SpinUsbTerminal>(plugin.Create(new PaymentTerminalSettings(SpinUsbPlugin.PluginId, options)));
    }

    /// <summary>Dejavoo's cloud, answering every request with the same body.</summary>
    private sealed class Cloud(string json) : HttpMessageHandler
    {
        /// <summary>
        /// Returns the same body for any request.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) });
    }

    private SpinUsbSimulator Simulator(SpinUsbScenario scenario) => new() { Scenario = scenario, Now = () => _now };

    [Fact]
    public async Task A_card_sale_over_the_cable_is_approved_as_a_simulated_payment()
    {
        var simulator = Simulator(SpinUsbScenario.Approve);

        var outcome = await Terminal(simulator).RequestPaymentAsync(new PaymentRequest(20.00m, "1-1042"));

        var approved = Assert.IsType<PaymentOutcome.Approved>(outcome);
        Assert.Equal(20.00m, approved.Payment.Amount);
        Assert.Equal("5454", approved.Payment.Last4);
        Assert.StartsWith("SIM-", approved.Payment.ProcessorReference);
        var sent = Assert.Single(simulator.Requests);
        Assert.Equal(("Sale", 20.00m), (sent.TransType, sent.Amount));
        // The RefId begins with the sale reference 1-1042, with its hyphen dropped.
        Assert.StartsWith("11042", sent.RefId);
    }

    [Theory]
    [InlineData(SpinUsbScenario.SilentThenFound)]
    [InlineData(SpinUsbScenario.Garbled)]
    public async Task A_lost_answer_is_settled_by_asking_the_terminal_after_the_same_reference(SpinUsbScenario scenario)
    {
        var simulator = Simulator(scenario);

        var outcome = await Terminal(simulator).RequestPaymentAsync(new PaymentRequest(12.00m, "1-1043"));

        Assert.IsType<PaymentOutcome.Approved>(outcome);
        // Either kind of lost answer leads to exactly one status query, sent under the sale's own
        // RefId.
        Assert.Equal(["Sale", "Status"], simulator.Requests.Select(r => r.TransType));
        Assert.Equal(simulator.Requests[0].RefId, simulator.Requests[1].RefId);
    }

    [Fact]
    public async Task A_pulled_cable_leaves_the_sale_unknown_until_a_recheck_finds_it()
    {
        var simulator = Simulator(SpinUsbScenario.CablePulled);
        var terminal = Terminal(simulator);

        var unknown = Assert.IsType<PaymentOutcome.Unknown>(await terminal.RequestPaymentAsync(new PaymentRequest(30.00m, "1-1044")));
        // The unknown outcome keeps the attempt, so the sale can be checked again later.
        Assert.Equal(30.00m, unknown.Attempt!.Amount);

        // The simulator's clock is moved 11 seconds on before the recheck.
        _now = _now.AddSeconds(11);
        var later = await terminal.RecheckAsync(unknown.Attempt);

        Assert.Equal(30.00m, Assert.IsType<PaymentOutcome.Approved>(later).Payment.Amount);
    }

    [Fact]
    public async Task A_fee_the_terminal_adds_is_booked_and_a_partial_approval_says_what_is_owed()
    {
        var fee = Assert.IsType<PaymentOutcome.Approved>(
            await Terminal(Simulator(SpinUsbScenario.FeeAdded)).RequestPaymentAsync(new PaymentRequest(20.00m, "1-1045")));
        // The terminal's fee is booked on top: 20.00 asked plus a 0.60 fee gives 20.60.
        Assert.Equal((20.60m, 0.60m), (fee.Payment.Amount, fee.Payment.TerminalFee));

        var partial = Assert.IsType<PaymentOutcome.Approved>(
            await Terminal(Simulator(SpinUsbScenario.Partial)).RequestPaymentAsync(new PaymentRequest(20.00m, "1-1046")));
        // Only 10.00 of the 20.00 is approved, and the note names the 10.00 still owed.
        Assert.Equal(10.00m, partial.Payment.Amount);
        Assert.Contains("10.00 is still owed", partial.Note);
    }

    [Fact]
    public async Task A_decline_is_a_decline_and_nothing_is_asked_after()
    {
        var simulator = Simulator(SpinUsbScenario.Decline);

        Assert.IsType<PaymentOutcome.Declined>(await Terminal(simulator).RequestPaymentAsync(new PaymentRequest(5.00m, "1-1047")));
        // A decline ends the exchange without any status query.
        Assert.Single(simulator.Requests);
    }

    [Fact]
    public async Task A_card_taken_over_the_cable_is_voided_once_by_its_own_reference()
    {
        var simulator = Simulator(SpinUsbScenario.Approve);
        var terminal = Terminal(simulator);
        var card = Assert.IsType<PaymentOutcome.Approved>(await terminal.RequestPaymentAsync(new PaymentRequest(8.00m, "1-1048"))).Payment;

        Assert.IsType<PaymentOutcome.Approved>(await terminal.VoidAsync(card, "1049-V1"));
        // The void goes out under the sale's own RefId.
        Assert.Equal(simulator.Requests[0].RefId, simulator.Requests[1].RefId);
        // A second void of the same card is declined.
        Assert.IsType<PaymentOutcome.Declined>(await terminal.VoidAsync(card, "1049-V2"));
    }

    [Fact]
    public async Task The_terminals_summary_and_batch_close_read_its_own_totals()
    {
        var terminal = Terminal(Simulator(SpinUsbScenario.Approve));
        await terminal.RequestPaymentAsync(new PaymentRequest(8.00m, "1-1050"));
        await terminal.RequestPaymentAsync(new PaymentRequest(4.50m, "1-1051"));

        var (summary, _) = await terminal.TerminalSummaryAsync();
        var close = await terminal.CloseBatchAsync();

        Assert.Contains(summary!.Lines, l => l.Count == 2 && l.Sales == 12.50m);
        Assert.True(close.Closed, close.Message);
        // Two sales of 8.00 and 4.50 give a count of 2 and a total of 12.50; the batch number 298
        // comes from the simulator.
        Assert.Equal(("298", 2, 12.50m), (close.BatchNumber, close.Count, close.Total));
    }

    [Fact]
    public async Task A_card_the_cloud_cannot_put_on_the_terminal_goes_over_the_usb_fallback()
    {
        var simulator = Simulator(SpinUsbScenario.Approve);
        var secrets = new Sealer();
        // The cloud handler answers every call with status 2001 and the message Terminal not
        // connected.
        var cloud = PaymentProviders.AllForTests(secrets,
            new Cloud("""{"GeneralResponse":{"StatusCode":"2001","Message":"Terminal not connected"}}"""), simulator).OfType<SpinPlugin>().Single();
        var options = PluginOptions.Empty.With("tpn", "TPN000123456").With("auth-key", secrets.Protect("AUTH123456"))
            .With("usb-fallback-port", "COM9");
        // Setting a usb-fallback-port makes the cloud plugin build a fallback terminal.
        var terminal = Assert.IsType<SpinFallbackTerminal>(cloud.Create(new PaymentTerminalSettings(SpinPlugin.PluginId, options)));

        var outcome = await terminal.RequestPaymentAsync(new PaymentRequest(15.00m, "1-1053"));

        Assert.Equal(15.00m, Assert.IsType<PaymentOutcome.Approved>(outcome).Payment.Amount);
        // The sale reached the simulator exactly once, over USB.
        Assert.Equal("Sale", Assert.Single(simulator.Requests).TransType);
    }

    [Fact]
    public async Task A_port_that_will_not_open_is_offline_and_nothing_was_charged()
    {
        var simulator = Simulator(SpinUsbScenario.Approve);
        // Opening the port fails with this message before any request is sent.
        simulator.OpenFails = "Access to the port 'COM9' is denied.";

        var offline = Assert.IsType<PaymentOutcome.TerminalOffline>(await Terminal(simulator).RequestPaymentAsync(new PaymentRequest(5.00m, "1-1052")));

        Assert.Contains("nothing was charged", offline.Detail);
        Assert.Empty(simulator.Requests);
    }
}
