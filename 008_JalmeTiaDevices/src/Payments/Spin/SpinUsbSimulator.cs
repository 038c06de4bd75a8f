using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml.Linq;
using JalmeTia.Core;

namespace JalmeTia.Devices.Payments.Spin;

/// <summary>
/// Pretends to be the Spin card terminal on its USB serial line.
///
/// It is handed a line's worth of request XML and <b>answers it</b>. That answer is
/// then read by the <b>same</b> <see cref="SpinUsbClient"/> that runs against the card
/// terminal, with the same framing and the same parsing.
/// </summary>
public sealed class SpinUsbSimulator : ISpinUsbPorts
{
    // The card the simulated terminal reports on every answer.
    public const string SampleBin = "545454";
    public const string SampleFirst4 = "5454";
    public const string SampleLast4 = "5454";
    public const string SampleExpiry = "1226";
    public const string SampleName = "SIMULATED CARDHOLDER";
    public const string SampleToken = "2C9D261ECB3816D92C9D261ECB3816D9AC97B57D06ADD7AA";

    private readonly Func<Request, Reply> _script;
    private readonly IReadOnlyList<string> _ports;

    private readonly Lock _gate = new();
    private readonly Dictionary<string, Done> _done = new(StringComparer.Ordinal);
    private DateTimeOffset _unpluggedUntil = DateTimeOffset.MinValue;

    /// <summary>Everything that reached the port.</summary>
    public List<Request> Requests { get; } = [];

    /// <summary>Every port named to <see cref="Open"/>, in order.</summary>
    public List<string> Opened { get; } = [];

    /// <summary>Injected clock, against which an unplugged port comes back.</summary>
    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;

    /// <summary>The current batch number, which every settle answer reports.</summary>
    public int Batches { get; private set; } = 297;

    /// <param name="script">One request in, one answer out. By default the simulator's
    /// own <see cref="Answer"/>.</param>
    /// <param name="ports">The ports <see cref="PortNames"/> hands out.</param>
    public SpinUsbSimulator(Func<Request, Reply>? script = null, IReadOnlyList<string>? ports = null)
    {
        // The default script calls back through the request's simulator, so a custom script can
        // still delegate to Answer for the cases it does not override.
        _script = script ?? (r => r.Simulator.Answer(r));
        _ports = ports ?? ["COM9"];
    }

    /// <summary>When set, opening a port fails with this message.</summary>
    public string? OpenFails { get; set; }

    /// <summary>The tester's switchboard over the answer.</summary>
    public SpinUsbScenario Scenario { get; set; }

    public static SpinUsbSimulator For(SpinUsbScenario scenario, IReadOnlyList<string>? ports = null)
        => new(ports: ports) { Scenario = scenario };

    public IReadOnlyList<string> PortNames() => [.. _ports];

    public ISpinUsbLine Open(string port)
    {
        lock (_gate)
        {
            Opened.Add(port);
            // The port name is recorded before either refusal, so Opened lists failed attempts
            // too.
            if (OpenFails is { } refusal)
                throw new SpinUsbPortException(refusal);

            // The unplugged window is checked against the injected clock, so a test can move Now
            // past it instead of waiting.
            if (Now() < _unpluggedUntil)
                throw new SpinUsbPortException($"The port '{port}' does not exist.");
        }
        // Each open gets a fresh Line with empty buffers, so bytes written or queued on an earlier
        // line are not seen.
        return new Line(this);
    }

    /// <summary>
    /// Answers one request; this is also the default script's body.
    /// </summary>
    public Reply Answer(Request request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_gate)
        {
            // Status, Void, Report and Settle are answered from the recorded transactions before
            // the scenario is looked at, so Decline or Silence never affect them.
            switch (request.TransType)
            {
                case "Status":
                    // Status reports the stored record, including the halved amount of a partial
                    // approval and whether it was voided, rather than consulting the current
                    // scenario.
                    return _done.TryGetValue(request.RefId, out var status)
                        ? new Reply.Text(Response(request.RefId, status.TransType, "0", "Approved",
                            status.Amount, status.Total,
                            approvedAmount: status.Partial ? status.Amount : null, voided: status.Voided))
                        : new Reply.Text(Response(request.RefId, "Status", "1", "Transaction not found", null));

                case "Void":
                    // Voiding twice is refused.
                    if (_done.TryGetValue(request.RefId, out var done) && !done.Voided)
                    {
                        _done[request.RefId] = done with { Voided = true };
                        return new Reply.Text(Response(request.RefId, "Void", "0", "Success",
                            done.Amount, done.Total));
                    }
                    return new Reply.Text(Response(request.RefId, "Void", "1", "Void not allowed", null));

                case "Report":
                {
                    // The terminal's tally of what is not yet settled.
                    var unsettled = _done.Values.Where(d => !d.Settled).ToList();
                    var sales = unsettled.Where(d => d.TransType == "Sale" && !d.Voided).Sum(d => d.Total);
                    var refunds = unsettled.Where(d => d.TransType == "Return" && !d.Voided).Sum(d => d.Total);
                    // Voided sales and voided returns are summed together here and left out of
                    // both the sale and return totals.
                    var voids = unsettled.Where(d => d.Voided).Sum(d => d.Total);
                    return new Reply.Text(string.Create(CultureInfo.InvariantCulture,
                        $"<xmp><response><RegisterId>1</RegisterId><ResultCode>0</ResultCode><Message>Success</Message><TransReport>" +
                        $"<SummaryDetails><Application>DvCredit</Application><TransactionsCount>{unsettled.Count}</TransactionsCount>" +
                        $"<SaleAmount>{sales:0.00}</SaleAmount><ReturnAmount>-{refunds:0.00}</ReturnAmount><VoidAmount>{voids:0.00}</VoidAmount>" +
                        $"<TotalAmount>{sales - refunds:0.00}</TotalAmount></SummaryDetails><SummaryDetails><Application>DvCash</Application>" +
                        $"</SummaryDetails></TransReport></response></xmp>"));
                }

                case "Settle":
                {
                    // The settled count and total include only unvoided, unsettled records, while
                    // every record, voided ones too, is then marked settled so the next batch
                    // starts empty.
                    var batched = _done.Values.Where(d => !d.Voided && !d.Settled).ToList();
                    foreach (var key in _done.Keys.ToList())
                        _done[key] = _done[key] with { Settled = true };
                    // The batch number advances before it is reported, so the first settle answers
                    // 298 from the starting 297.
                    Batches++;
                    return new Reply.Text(string.Create(CultureInfo.InvariantCulture,
                        $"<xmp><response><RefId>{request.RefId}</RefId><ResultCode>0</ResultCode><Message>Success</Message><ExtData>App=DvCredit," +
                        $"Merchant=CREDIT,ResultCode=0,BatchNum={Batches},Rsp=BATCH RELEASED,Status=0,NumTrans={batched.Count},TipAmt=0.00," +
                        $"TotalAmt={batched.Sum(d => d.Total):0.00}</ExtData></response></xmp>"));
                }
            }

            switch (Scenario)
            {
                case SpinUsbScenario.Decline:
                    return new Reply.Text(Response(request.RefId, request.TransType, "1", "Declined", null,
                        host: "DECLINED", hostCode: "05"));

                case SpinUsbScenario.Partial:
                {
                    // The terminal approves only half of it, and reports the amount still due.
                    var approved = Money.Round((request.Amount ?? 0) / 2m);
                    // The record keeps only the approved half, so later voids, reports and settles
                    // count that, not the requested amount.
                    _done[request.RefId] = new Done(request.TransType, Amount: approved, Total: approved, Partial: true);
                    return new Reply.Text(Response(request.RefId, request.TransType, "0", "Approved",
                        amount: request.Amount ?? 0, total: approved,
                        approvedAmount: approved, dueAmount: (request.Amount ?? 0) - approved));
                }

                case SpinUsbScenario.FeeAdded:
                {
                    // A 3% surcharge: 20.00 gives a fee of 0.60 and a total of 20.60, which is
                    // what reports and settles later count.
                    var fee = Money.Round((request.Amount ?? 0) * 0.03m);
                    _done[request.RefId] = new Done(request.TransType, request.Amount ?? 0, (request.Amount ?? 0) + fee);
                    return new Reply.Text(Response(request.RefId, request.TransType, "0", "Approved",
                        amount: request.Amount ?? 0, total: (request.Amount ?? 0) + fee, fee: fee, surcharge: true));
                }

                case SpinUsbScenario.SilentThenFound:
                    // No reply at all: the sale happened and the terminal kept it to itself.
                    _done[request.RefId] = new Done(request.TransType, request.Amount ?? 0, request.Amount ?? 0);
                    // Each failure scenario fires once and then falls back to Approve, so the
                    // client's follow-up Status or retry gets a normal answer.
                    Scenario = SpinUsbScenario.Approve;        // so the recovery lookup answers as we want
                    return new Reply.Silence();

                case SpinUsbScenario.Garbled:
                    // The sale stood, but the answer is malformed.
                    _done[request.RefId] = new Done(request.TransType, request.Amount ?? 0, request.Amount ?? 0);
                    Scenario = SpinUsbScenario.Approve;
                    // The ResultCode element is left unclosed so the answer fails XML parsing even
                    // though the sale was recorded.
                    return new Reply.Text($"<?xml version=\"1.0\"?><xmp><response><RefId>{request.RefId}</RefId><ResultCode>0<Res</response></xmp>");

                case SpinUsbScenario.CablePulled:
                    // The sale stood on the device, but the cable goes before the answer does.
                    _done[request.RefId] = new Done(request.TransType, request.Amount ?? 0, request.Amount ?? 0);
                    Scenario = SpinUsbScenario.Approve;
                    return new Reply.Pulled(TimeSpan.FromSeconds(10));

                default:
                    _done[request.RefId] = new Done(request.TransType, request.Amount ?? 0, request.Amount ?? 0);
                    return new Reply.Text(Response(request.RefId, request.TransType, "0", "Approved",
                        amount: request.Amount ?? 0, total: request.Amount ?? 0));
            }
        }
    }

    /// <summary>
    /// A response as the terminal writes it: the message XML-escaped, the host text
    /// URL-encoded, the card details in a comma-separated <c>ExtData</c> block, and an
    /// <c>iPOSToken</c> of 48 caps-and-digits characters.
    /// </summary>
    public static string Response(
        string refId, string transType, string resultCode, string message,
        decimal? amount, decimal? total = null, decimal? fee = null,
        decimal? approvedAmount = null, decimal? dueAmount = null,
        bool voided = false, bool surcharge = false,
        string? hostCode = null, string? host = null, string paymentType = "Credit",
        string? extra = null)
    {
        // A missing amount is written as an empty value after the equals sign, not as 0.00.
        static string A(decimal? d) => d is null ? string.Empty : d.Value.ToString("0.00", CultureInfo.InvariantCulture);

        // Only result code "0" counts as approval; it decides the AuthCode, PNRef and default host
        // text.
        var approved = resultCode == "0";
        // A declined answer repeats the message as host text unless a host text is given.
        host ??= approved ? "APPROVAL SIM123 " : message;

        return $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <xmp>
                <response>
                    <RefId>{refId}</RefId>
                    <RegisterId>1</RegisterId>
                    <AuthCode>{(approved ? "SIM123" : string.Empty)}</AuthCode>
                    <PNRef>{(approved ? "604309503766" : string.Empty)}</PNRef>
                    <TransNum>5</TransNum>
                    <ResultCode>{resultCode}</ResultCode>
                    <Message>{SecurityElement.Escape(message)}</Message>
                    <RespMSG>{Uri.EscapeDataString(host)}</RespMSG>
                    <PaymentType>{paymentType}</PaymentType>
                    <Voided>{(voided ? "true" : "false")}</Voided>
                    <TransType>{transType}</TransType>
                    <SN>SIMULATED0000001</SN>
                    <ExtData>
                        Amount={A(amount)},
                        dueAmnt={A(dueAmount)},
                        isPartialApprovalTxn={(approvedAmount is null ? "false" : "true")},
                        approvedAmnt={A(approvedAmount)},
                        InvNum=5,
                        CardType=MASTERCARD,
                        Tip=0.00,
                        Fee={A(fee ?? 0)},
                        BatchNum=298,
                        AcntLast4={SampleLast4},
                        AcntFirst4={SampleFirst4},
                        BIN={SampleBin},
                        Name={SampleName},
                        BaseAmount={A(amount)},
                        customCreditMessage=,,
                        RespCode={hostCode ?? "00"},
                        RRN=604309503766,
                        isSurChargeApplied={(surcharge ? "true" : "false")},
                        TotalAmt={A(total)},
                        fallBackMode=0,,
                        ExpDate={SampleExpiry},
                        DateTime=2026-02-1204:05:13{extra}
                    </ExtData>
                    <iPOSToken>{SampleToken}</iPOSToken>
                    <HostResponseCode>{hostCode ?? (approved ? "00" : string.Empty)}</HostResponseCode>
                    <HostResponseMessage>{Uri.EscapeDataString(host)}</HostResponseMessage>
                </response>
            </xmp>
            """;
    }

    private Reply Handle(string xml)
    {
        XElement document;
        try
        {
            document = XElement.Parse(xml);
        }
        catch (System.Xml.XmlException)
        {
            // A request that is not well-formed XML gets a fixed answer with no RefId and never
            // reaches the script or the Requests list.
            return new Reply.Text("<xmp><response><ResultCode>1</ResultCode><Message>Not pars request</Message></response></xmp>");
        }

        var request = new Request(
            TransType: document.Element("TransType")?.Value ?? string.Empty,
            RefId: document.Element("RefId")?.Value ?? string.Empty,
            PaymentType: document.Element("PaymentType")?.Value ?? string.Empty,
            Amount: decimal.TryParse(document.Element("Amount")?.Value, NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var amount) ? amount : null,
            Xml: xml,
            Simulator: this);

        // Requests is added to under the gate, but the script runs outside it; Answer takes the
        // gate itself.
        lock (_gate) Requests.Add(request);
        return _script(request);
    }

    /// <summary>Pulls the cable: the port cannot be opened for a while.</summary>
    private void Unplug(TimeSpan span)
    {
        lock (_gate) _unpluggedUntil = Now() + span;
    }

    public record Request(string TransType, string RefId, string PaymentType, decimal? Amount, string Xml, SpinUsbSimulator Simulator)
    {
        /// <summary>A field of the request, the way the terminal would have read it.</summary>
        public string? Field(string name) => XElement.Parse(Xml).Element(name)?.Value;
    }

    /// <summary>What the simulated terminal says back on the wire.</summary>
    public abstract record Reply
    {
        // The XML, fed out in pieces of Chunk bytes; 0 hands it out in one piece.
        public sealed record Text(string Xml, int Chunk = 0) : Reply;

        /// <summary>The terminal holds this one, and writes nothing at all.</summary>
        public sealed record Silence : Reply;

        /// <summary>The cable goes: the port drops, and returns only after <see cref="For"/>.</summary>
        public sealed record Pulled(TimeSpan For) : Reply;
    }

    private sealed record Done(string TransType, decimal Amount, decimal Total,
        bool Partial = false, bool Voided = false, bool Settled = false);

    /// <summary>
    /// A simulated line. A request is answered when the CRLF that completes it is
    /// written, and the answer is handed back piece by piece.
    /// </summary>
    private sealed class Line : ISpinUsbLine
    {
        private readonly SpinUsbSimulator _simulator;
        private readonly StringBuilder _written;
        private readonly Queue<byte[]> _out;
        private Reply? _pending;

        public Line(SpinUsbSimulator simulator)
        {
            _simulator = simulator;
            _written = new StringBuilder();
            _out = new Queue<byte[]>();
        }

        /// <summary>
        /// Drops queued answer bytes but keeps the pending reply, so a pulled cable still fires on
        /// the next read.
        /// </summary>
        public void DiscardInput() => _out.Clear();

        public Task WriteAsync(byte[] bytes, CancellationToken cancellationToken)
        {
            _written.Append(Encoding.UTF8.GetString(bytes));
            var text = _written.ToString();
            var end = text.IndexOf("\r\n", StringComparison.Ordinal);
            if (end >= 0)
            {
                // Only the first CRLF-terminated request is taken per write; text after it stays
                // buffered and is answered only when a later write arrives, even if it already
                // holds a full request.
                _written.Remove(0, end + 2);
                // A new request replaces any pending reply, so a Pulled or Silence from an earlier
                // request stops applying once the next request is written.
                _pending = _simulator.Handle(text[..end]);

                if (_pending is Reply.Text reply)
                {
                    var all = Encoding.UTF8.GetBytes(reply.Xml);
                    // A Chunk of zero or less hands out the whole answer as one part; with Chunk
                    // 100 and a 250-byte answer the parts are 100, 100 and 50 bytes.
                    var chunk = reply.Chunk > 0 ? reply.Chunk : all.Length;
                    for (var at = 0; at < all.Length; at += chunk)
                        _out.Enqueue(all[at..Math.Min(all.Length, at + chunk)]);
                }
            }
            return Task.CompletedTask;
        }

        public async Task<int> ReadAsync(byte[] buffer, CancellationToken cancellationToken)
        {
            if (_out.Count > 0)
            {
                var part = _out.Dequeue();
                var n = Math.Min(part.Length, buffer.Length);
                Array.Copy(part, buffer, n);
                if (n < part.Length)
                {
                    // A part longer than the caller's buffer leaves its tail at the front of the
                    // queue, so the next read continues mid-part and the byte order on the wire is
                    // kept.
                    var rest = new Queue<byte[]>([part[n..], .. _out]);
                    _out.Clear();
                    foreach (var piece in rest)
                        _out.Enqueue(piece);
                }
                return n;
            }

            // The unplug starts on the first read after the queue is empty, not at write time, so
            // the port stays closed for the span measured from when the reader notices the drop.
            if (_pending is Reply.Pulled pulled)
            {
                _simulator.Unplug(pulled.For);
                throw new SpinUsbPortException("The device is not connected.");
            }

            // Nothing is coming: wait until the reader gives up.
            await Task.Delay(Timeout.Infinite, cancellationToken).ConfigureAwait(false);
            return 0;
        }

        public void Dispose()
        {
        }
    }
}
