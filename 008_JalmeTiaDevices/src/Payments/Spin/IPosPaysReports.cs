/*
 * Reads two reports from the card processor's HTTP API: the card batch totals of one day, and the
 * status of one transaction asked by our own reference. Both go through PostAsync, which gets a
 * bearer token from TokenAsync and caches it, adds it as a header, bounds each exchange by the
 * configured time limit and caps the answer's size. If the first attempt gets HTTP 401, PostAsync
 * drops the cached token and tries once more. BatchTotalsAsync sums the report's entries and can
 * ask a second time after a pause when the report holds no batch. SettleUnknownAsync turns a
 * status answer into an approval, a decline, or null so the caller tries again.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Money = JalmeTia.Core.Money;

namespace JalmeTia.Devices.Payments.Spin;

/// <summary>
/// IPOSpays' reports: the batch report of a day, asked a second time after
/// <see cref="RetryAfter"/> when it holds no batch yet, and the status check
/// that settles a payment whose terminal answer was lost on the processor's
/// word, asked by our own reference.
/// </summary>
public sealed class IPosPaysReports
{
    private const string LogName = "Card terminal";
    /// <summary>
    /// Byte cap on an answer body, checked against Content-Length and again while streaming, so an
    /// answer of exactly 4,000,000 bytes is read and one byte more is not.
    /// </summary>
    public const int MaxAnswer = 4_000_000;

    /// <summary>
    /// The token endpoint and the two report endpoints for one
    /// environment: <see cref="Live"/> or <see cref="Sandbox"/>.
    /// </summary>
    public static readonly (Uri Auth, Uri Batch, Uri Status) Live =
        (new Uri("https://auth.ipospays.com/v1/authenticate-token"),
         new Uri("https://payment.ipospays.com/api/v1/batch-report"),
         new Uri("https://payment.ipospays.com/api/v3/iposTransactStatus"));

    /// <summary>IPOSpays' sandbox: <c>.tech</c> hosts.</summary>
    public static readonly (Uri Auth, Uri Batch, Uri Status) Sandbox =
        (new Uri("https://auth.ipospays.tech/v1/authenticate-token"),
         new Uri("https://payment.ipospays.tech/api/v1/batch-report"),
         new Uri("https://payment.ipospays.tech/api/v3/iposTransactStatus"));

    private readonly HttpClient _http;
    private readonly (Uri Auth, Uri Batch, Uri Status) _at;
    private readonly string _apiKey;
    private readonly string _secretKey;
    private readonly string _tpn;
    private readonly Printing.DeviceLog _log;
    /// <summary>
    /// Time budget for each single exchange; a token fetch and a post each get their own. Two post
    /// attempts that each fetch a token can therefore take up to four of these periods.
    /// </summary>
    private readonly TimeSpan _limit;
    /// <summary>
    /// Cached token and the local time it stops being reused; null until the first accepted
    /// authentication and set back to null on a 401.
    /// </summary>
    private (string Token, DateTimeOffset Expires)? _token;

    /// <summary>
    /// The pause BatchTotalsAsync takes before its second ask, given RetryAfter and the caller's
    /// token; defaults to Task.Delay.
    /// </summary>
    public Func<TimeSpan, CancellationToken, Task> Wait { get; init; } = Task.Delay;

    /// <summary>
    /// How long the register waits before asking for a day's report a
    /// second time when the first holds no batch.
    /// </summary>
    public TimeSpan RetryAfter { get; init; } = TimeSpan.FromSeconds(10);

    public IPosPaysReports(HttpClient http, bool sandbox, string apiKey,
        string secretKey, string tpn, Printing.DeviceLog log, TimeSpan limit)
    {
        // The endpoint set is chosen once here from the sandbox flag and never changes for this
        // instance.
        _http = http; _at = sandbox ? Sandbox : Live;
        _apiKey = apiKey; _secretKey = secretKey; _tpn = tpn; _log = log;
        _limit = limit;
    }

    /// <summary>
    /// One day's taken card payments from IPOSpays' batch report.
    /// </summary>
    public async Task<(CardBatchTotals? Totals, string Reason)> BatchTotalsAsync(
        DateOnly day, bool askAgain, CancellationToken cancellationToken)
    {
        var (Totals, Reason) = await BatchOnceAsync(day, cancellationToken)
            .ConfigureAwait(false);
        // Returns at once when the first ask failed (null totals) or found at least one batch
        // number. Only a readable report with zero batch numbers goes on.
        if (Totals is not { Batches.Count: 0 })
        {
            return (Totals, Reason);
        }
        if (!askAgain)
        {
            // The zero-batch totals are still returned, only with the reason replaced.
            return (Totals, "the processor's report does not hold a batch for the day yet - the processor closes it on its own schedule; compare again later (Alt+B on the daily close)");
        }

        // With the default Task.Delay, a cancelled token ends the call with an exception rather
        // than a result.
        await Wait(RetryAfter, cancellationToken).ConfigureAwait(false);
        var again = await BatchOnceAsync(day, cancellationToken).ConfigureAwait(false);
        // A failed second ask returns its (null, failure) as is; only another zero-batch answer
        // gets the lag reason.
        return again.Totals is { Batches.Count: 0 }
            ? (again.Totals, "the processor's report does not hold a batch for the day yet - reports can lag behind a close; compare again later (Alt+B on the daily close)")
            : again;
    }

    private async Task<(CardBatchTotals? Totals, string Reason)> BatchOnceAsync(
        DateOnly day, CancellationToken cancellationToken)
    {
        // The date is written as yyyy-MM-dd with invariant culture, so the register's locale
        // cannot change the digits or separators.
        var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["merchantId"] = _tpn,
            ["batchDate"] = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
        }));
        var (answer, failure) = await PostAsync(_at.Batch, body, cancellationToken)
            .ConfigureAwait(false);
        if (answer is null)
        {
            _log.Write(LogName, $"iPOSpays batch report {day:yyyy-MM-dd}: {failure}");
            // PostAsync always sets a failure text whenever it gives no answer, so the
            // null-forgiving operator holds here.
            return (null, failure!);
        }
        try
        {
            using var document = JsonDocument.Parse(answer);
            var entries = document.RootElement.ValueKind == JsonValueKind.Array
                ? document.RootElement.EnumerateArray().ToList()
                : new List<JsonElement>();
            // An object, such as an error envelope, counts as an unreadable report, not as an
            // empty day.
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return (null, "the processor's batch report was not one the register can read");
            }
            var batches = new List<string>();
            var count = 0;
            decimal amount = 0, fee = 0;
            foreach (var entry in entries)
            {
                var batch = Text(entry, "batch_number");
                // A batch number is kept only as 1 to 12 ASCII digits, so "00123" is kept and
                // "12A" is dropped. A dropped entry's transactions and money are still added
                // below.
                if (batch is { Length: > 0 and <= 12 } && batch.All(char.IsAsciiDigit))
                {
                    batches.Add(batch);
                }
                // The count is parsed as a decimal and cast, so a fraction is truncated and a
                // missing value counts as 0. A value beyond int range throws OverflowException,
                // which the catch below turns into an unreadable report.
                count += (int)(Number(entry, "total_transactions") ?? 0);
                // Totals and fees are taken as the number text stands, not divided by 100 as Cents
                // does for the status check.
                amount += Number(entry, "batch_total") ?? 0;
                fee += Number(entry, "total_fee") ?? 0;
            }
            var totals = new CardBatchTotals(batches, count, amount, fee);
            _log.Write(LogName, string.Create(CultureInfo.InvariantCulture,
                $"iPOSpays batch report {day:yyyy-MM-dd}: {batches.Count} batch(es), {count} transactions, {Money.Format(amount)}"));
            // BatchTotalsAsync decides whether to ask again from Batches.Count, not from this
            // reason text.
            return (totals, batches.Count == 0
                ? "the processor has no batch closed that day" : "read");
        }
        catch (Exception exception) when (exception is JsonException
            or InvalidOperationException or FormatException or OverflowException)
        {
            // This failure is not logged, unlike a failed post.
            return (null, "the processor's batch report could not be read");
        }
    }

    /// <summary>
    /// iPOSpays' status check (<c>iPOSTransactStatus</c>): the transaction's
    /// outcome as iPOSpays took it, asked by our own reference. <c>null</c>
    /// when the processor cannot be heard or does not answer with a
    /// well-formed one - do not know is not not done.
    /// </summary>
    public async Task<IPosPaysTransaction?> TransactionAsync(
        string referenceId, CancellationToken cancellationToken)
    {
        // The merchant id and our reference are nested under merchantAuthentication, unlike the
        // flat batch body.
        var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Dictionary<string, Dictionary<string, string>>
        {
            ["merchantAuthentication"] = new()
            {
                ["merchantId"] = _tpn,
                ["transactionReferenceId"] = referenceId
            }
        }));
        var (answer, failure) = await PostAsync(_at.Status, body, cancellationToken)
            .ConfigureAwait(false);
        if (answer is null)
        {
            _log.Write(LogName, $"iPOSpays status check {referenceId}: {failure}");
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(answer);
            // An answer without iposhpresponse.Response gives null, the same as no answer.
            if (Prop(Prop(document.RootElement, "iposhpresponse"), "Response") is not { } response)
            {
                return null;
            }
            var card = Prop(Prop(document.RootElement, "iposhpresponse"), "Card");
            var masked = Text(card, "MaskedPan");
            var status = Words(Text(response, "RespStatus"));
            var rawCode = Text(response, "RespCode");
            // The response code is kept only as 1 to 4 ASCII letters or digits, so "00" passes and
            // "00000" becomes null.
            var code = rawCode is { Length: > 0 and <= 4 }
                   && rawCode.All(char.IsAsciiLetterOrDigit)
                ? rawCode : null;
            var type = Words(Text(response, "TransactionType"));
            // Cents reads "1250" as 12.50; "12.50" gives null because the dot is not a digit.
            var amount = Cents(response, "Amount");
            var custom = Cents(response, "CustomFee");
            var total = Cents(response, "TotalAmount");
            var schemeLabel = SpinAnswer.Clean(Text(card, "Label"), 20, true);
            // Keeps the last four characters only when all four are digits, so "XXXX1234" gives
            // "1234" and "1234XXXX" gives null.
            var last4 = masked is { Length: >= 4 } tail
                        && tail[^4..].All(char.IsAsciiDigit)
                ? tail[^4..] : null;
            // Uses Rrn when SpinAnswer.Reference accepts it, otherwise TxRefNo.
            var reference = SpinAnswer.Reference(Text(response, "Rrn"))
                            ?? SpinAnswer.Reference(Text(response, "TxRefNo"));
            var receipt = SpinAnswer.Clean(Text(response, "AppCode"), 12, false);
            var transactionId = Text(response, "TxRefNo");
            IPosPaysTransaction outcome = new(status, code, type, amount, custom, total,
                schemeLabel, last4, reference, receipt,
                transactionId is { Length: > 0 and <= 50 }
                               && transactionId.All(char.IsAsciiLetterOrDigit)
                    ? transactionId : null);
            // An ordinal, case-sensitive match is required. An answer about another reference is
            // treated like no answer, so it cannot settle this payment.
            if (!string.Equals(outcome.ReferenceId, referenceId, StringComparison.Ordinal))
            {
                _log.Write(LogName, $"iPOSpays status check {referenceId}: the answer does not name this reference - not taken");
                return null;
            }
            _log.Write(LogName, $"iPOSpays status check {referenceId}: {outcome.Status ?? "no status"} ({outcome.Code ?? "no code"}), {outcome.Type ?? "?"}");
            return outcome;
        }
        catch (Exception exception) when (exception is JsonException
            or InvalidOperationException or FormatException or OverflowException)
        {
            // A malformed answer gives null without a log line.
            return null;
        }
    }

    /// <summary>
    /// The terminal's outcome when its answer is gone, settled on the
    /// processor's own word: the status check is asked once and taken
    /// only in what it says - the reference, the money, and an approval
    /// named by an approval. Else a decline the processor reports, else
    /// <c>null</c>: try again.
    /// </summary>
    internal async Task<PaymentOutcome?> SettleUnknownAsync(
        bool sale, decimal asked, string id, bool simulated, bool terminalFinal,
        Action<string> log)
    {
        // No caller token is passed, so only the per-exchange limit bounds this check.
        var outcome = await TransactionAsync(id, CancellationToken.None).ConfigureAwait(false);
        if (outcome is null)
        {
            return null;
        }
        var nothing = SpinShared.Nothing(sale);
        var status = outcome.Status ?? string.Empty;
        // Any approval code is enough to block the decline branch below. The approval branch also
        // needs code "10" ruled out, so an answer with that code is neither approved nor declined
        // and gives null.
        var approvals = outcome.Code is { } code0
                       && SpinUsbAnswer.ApprovalCodes.Contains(code0);
        var approved = approvals && outcome.Code != "10";
        var label = sale ? "SALE" : "RETURN";
        // Approval needs the status "Approved" in any case, an approved code and an auth code. The
        // type must be missing or name SALE or RETURN to match the payment, and a return also
        // accepts REFUND. A sale answer typed RETURN falls through.
        if (status.Equals("Approved", StringComparison.OrdinalIgnoreCase) && approved
            && outcome.AuthCode is not null
            && (outcome.Type is null || outcome.Type.Contains(label, StringComparison.OrdinalIgnoreCase)
                || (!sale && outcome.Type.Contains("REFUND", StringComparison.OrdinalIgnoreCase))))
        {
            // A null amount also differs from the asked amount, so an approval that names no
            // amount is not taken.
            if (outcome.Amount != asked)
            {
                log($"the processor shows it approved for {(outcome.Amount is { } taken ? Money.Format(taken) : "an amount it did not say")} - not taken");
                return null;
            }
            // A fee is kept only if it is positive, unchanged by Money.Round and no more than
            // Money.Round of a tenth of the asked amount; otherwise it is 0. For 20.00 asked, the
            // cap is 2.00, so 1.50 is kept and 2.50 becomes 0.
            var fee = outcome.Fee is > 0m and var p && p == Money.Round(p) && p <= Money.Round(asked * 0.1m) ? p : 0m;
            // Only a stated total is checked: with 20.00 asked and a 1.50 fee, a total of 21.00 is
            // below 21.50 and the answer is not taken.
            if (outcome.Total is { } total && total < asked + fee)
            {
                log($"the processor shows a total of {Money.Format(total)}, below the {Money.Format(asked + fee)} - not taken");
                return null;
            }
            var card = SpinShared.Payment(outcome.Brand, outcome.Last4, outcome.Reference,
                outcome.AuthCode, asked, id, simulated);
            // The terminal fee path gets asked plus fee only when a fee was kept, and null
            // otherwise.
            var (adjusted, note) = SpinShared.WithTerminalFee(sale,
                fee > 0m ? (decimal?)asked + fee : null, card, asked, log);
            log("the processor's status check found it approved");
            return new PaymentOutcome.Approved(adjusted)
            {
                Note = (note == null ? string.Empty : note + " ")
                       + "Found by the processor's status check after the terminal could not say."
            };
        }
        // A decline the processor reports is taken only when the terminal's
        // own answer was final and the code names no approval.
        if (terminalFinal && !approvals && (status.Contains("Declin", StringComparison.OrdinalIgnoreCase)
            || status.Contains("Fail", StringComparison.OrdinalIgnoreCase)
            || status.Contains("Cancel", StringComparison.OrdinalIgnoreCase)
            || status.Contains("Void", StringComparison.OrdinalIgnoreCase)))
        {
            log($"the processor's status check says {status} - nothing charged");
            return new PaymentOutcome.Declined($"the processor says it was " +
                $"{status.ToLowerInvariant()}; {nothing}");
        }
        // Everything else gives null, so the caller tries again: an unmatched approval, an
        // approval code without "Approved", or a decline while the terminal's answer was not
        // final.
        return null;
    }

    private async Task<(string? Answer, string? Failure)> PostAsync(Uri at,
        byte[] body, CancellationToken cancellationToken)
    {
        // A second pass happens only after a 401 on the first, with the cached token cleared so
        // TokenAsync fetches a new one.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var token = await TokenAsync(cancellationToken).ConfigureAwait(false);
            if (token is null)
            {
                return (null, "the iPOSpays API key and secret key were refused, or iPOSpays could not be reached");
            }
            // A new linked source is made for each attempt, so either the caller's token or the
            // time limit ends it. A timeout surfaces as OperationCanceledException.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            limit.CancelAfter(_limit);
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, at);
                request.Content = new ByteArrayContent(body);
                request.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("application/json");
                // The token goes in a header literally named "token", added without header
                // validation.
                request.Headers.TryAddWithoutValidation("token", token);
                // Only the headers are awaited here, so the declared length can be checked before
                // any body is read.
                using var response = await _http.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, limit.Token).ConfigureAwait(false);
                // A 401 on the second attempt falls through to the status check below and comes
                // back as an HTTP 401 failure.
                if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                {
                    _token = null;
                    continue;
                }
                if (!response.IsSuccessStatusCode)
                {
                    return (null, string.Create(CultureInfo.InvariantCulture,
                        $"iPOSpays answered HTTP {(int)response.StatusCode}"));
                }
                // When no length is declared, ReadCappedAsync still enforces the cap while
                // reading.
                if (response.Content.Headers.ContentLength is > MaxAnswer)
                {
                    return (null, "iPOSpays' answer was too long to read");
                }
                var answer = await ReadCappedAsync(response.Content, limit.Token).ConfigureAwait(false);
                // On success the failure text is empty rather than null.
                return answer is not null ? (answer, string.Empty) : (null, "iPOSpays' answer was too long to read");
            }
            catch (Exception exception) when (exception is HttpRequestException
                or OperationCanceledException or IOException)
            {
                // Timeouts, caller cancellation, connection errors and stream errors all give the
                // same failure text instead of an exception.
                return (null, "iPOSpays could not be reached");
            }
        }
        return (null, "iPOSpays refused the token");
    }

    private async Task<string?> TokenAsync(CancellationToken cancellationToken)
    {
        // The cached token is reused until its local expiry, without asking the server.
        if (_token is { } held && held.Expires > DateTimeOffset.UtcNow)
        {
            return held.Token;
        }
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(_limit);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _at.Auth);
            request.Headers.TryAddWithoutValidation("apiKey", _apiKey);
            request.Headers.TryAddWithoutValidation("secretKey", _secretKey);
            // A 60-minute token is asked for; it is stored below with 55 minutes, so reuse stops
            // five minutes before the requested lifetime runs out.
            request.Headers.TryAddWithoutValidation("TokenExpiryMinutes", "60");
            using var response = await _http.SendAsync(request, limit.Token).ConfigureAwait(false);
            // The body is parsed whatever the HTTP status, so a non-JSON answer throws
            // JsonException and is logged as not reached.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(limit.Token)
                .ConfigureAwait(false));
            // The answer is accepted only with responseCode "00" and a non-empty token.
            if (Text(document.RootElement, "responseCode") == "00"
                && Text(document.RootElement, "token") is { Length: > 0 } token)
            {
                _token = (token, DateTimeOffset.UtcNow.AddMinutes(55));
                return token;
            }
            // A refusal is not cached, so the next request tries to authenticate again.
            _log.Write(LogName, string.Create(CultureInfo.InvariantCulture,
                $"iPOSpays token: refused (HTTP {(int)response.StatusCode})"));
            return null;
        }
        catch (Exception exception) when (exception is HttpRequestException
            or OperationCanceledException or IOException or JsonException)
        {
            _log.Write(LogName, "iPOSpays token: not reached");
            return null;
        }
    }

    private static async Task<string?> ReadCappedAsync(HttpContent content,
        CancellationToken cancellationToken)
    {
        await using var stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[81_920];
        int count;
        while ((count = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // The check runs before each write, so the buffer never grows past MaxAnswer; going
            // over returns null rather than a truncated text.
            if (buffer.Length + count > MaxAnswer)
            {
                return null;
            }
            buffer.Write(chunk, 0, count);
        }
        // The whole buffer is decoded once at the end, so a multi-byte UTF-8 character split
        // across two chunks still decodes. The explicit length is needed because GetBuffer can
        // return more bytes than were written.
        return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
    }

    private static JsonElement? Prop(JsonElement? element, string name) =>
        SpinAnswer.Prop(element, name);

    /// <summary>
    /// The text is trimmed, so the length and character checks elsewhere see it without surrounding
    /// whitespace.
    /// </summary>
    private static string? Text(JsonElement? element, string name) =>
        SpinAnswer.Str(Prop(element, name))?.Trim();

    /// <summary>
    /// NumberStyles.Float allows a sign, a decimal point, an exponent and surrounding whitespace
    /// but no thousands separator, so "1.5e2" gives 150 and "1,000" gives null.
    /// </summary>
    private static decimal? Number(JsonElement? element, string name) =>
        decimal.TryParse(Text(element, name), NumberStyles.Float, CultureInfo.InvariantCulture,
            out var value) ? value : null;

    /// <summary>
    /// iPOSpays' amounts: whole cents as integer text, hence only read
    /// when exactly that.
    /// </summary>
    private static decimal? Cents(JsonElement? element, string name) =>
        Text(element, name) is { Length: > 0 and <= 12 } text && text.All(char.IsAsciiDigit)
            ? decimal.Parse(text, NumberStyles.None, CultureInfo.InvariantCulture) / 100m : null;

    /// <summary>
    /// A status or type is kept only as 1 to 40 letters, spaces, hyphens or underscores, so
    /// "Approved" passes and "Declined: 05" gives null.
    /// </summary>
    private static string? Words(string? text) =>
        text is { Length: > 0 and <= 40 }
        && text.All(c => char.IsAsciiLetter(c) || c is ' ' or '-' or '_')
            ? text : null;
}
