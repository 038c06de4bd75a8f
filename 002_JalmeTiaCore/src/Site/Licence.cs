using System.Globalization;

namespace JalmeTia.Core.Site;

/// <summary>One signed licence: for one customer, one register (by its key fingerprint),
/// a seat and station count, sixty days from issue with no grace, and a nonce.
/// The record mirrors the signed text exactly (<see cref="Canonical"/> rebuilds it from
/// the fields), and <see cref="Parse"/> only accepts text that canonicalises back to
/// itself, so no other wording of the same fields passes as a licence.</summary>
public sealed record Licence(string Key, string Customer, string Register,
    int Seat, int Station, string Issued, string ValidUntil, string Nonce)
{
    public const string Header = "GT-Mall-Manager licence v1";
    public const string Format = "licence-v1";

    /// <summary>The trial licence's header. A trial adds one kind line to the ordinary
    /// format and uses its own header, so ordinary licences stay byte-unchanged.</summary>
    public const string TrialHeader = "GT-Mall-Manager licence v2";
    public const string TrialFormat = "licence-v2";

    /// <summary>The length every licence is: sixty days, issued to valid-until, with no
    /// grace period. A trial licence is at most this long (see <see cref="Trial"/>).</summary>
    public static readonly TimeSpan Length = TimeSpan.FromDays(60);

    /// <summary>Whether this licence is a trial. Set by <see cref="Parse"/> from the
    /// trial header and its <c>kind</c> line; a trial is capped at <see cref="Length"/>.</summary>
    public bool Trial { get; init; }

    public DateTimeOffset IssuedAt => LicenceFormat.ParseTime(Issued);
    public DateTimeOffset ValidUntilAt => LicenceFormat.ParseTime(ValidUntil);

    /// <summary>An ordinary licence runs exactly <see cref="Length"/>; a trial runs more
    /// than zero and at most <see cref="Length"/>.</summary>
    public bool LengthIsRight
    {
        get
        {
            var span = ValidUntilAt - IssuedAt;
            // A trial must end after it starts. For example, 30 days or 60 days pass and 61 days
            // fail. An ordinary licence must match to the second: 60 days plus one second fails.
            return Trial ? (span > TimeSpan.Zero && span <= Length) : span == Length;
        }
    }

    /// <summary>The wording of the first field that disqualifies the licence, or null
    /// when every field is well formed.</summary>
    public string? Problem()
    {
        if (!LicenceKeyId.IsWellFormed(Key))
        {
            return "key is a licence key id: 16 lower-case hex characters";
        }

        if (Customer is null || !LicenceFormat.Customer().IsMatch(Customer))
        {
            return "customer is a customer key";
        }

        if (Register is null || !LicenceFormat.Fingerprint().IsMatch(Register))
        {
            return "register is a key fingerprint: 64 lower-case hex characters";
        }

        // The upper bound keeps the count to six digits, so the parsed value always fits in an
        // int.
        if (Seat is < 1 or > 999_999)
        {
            return "seat is 1 or more";
        }

        if (Station is < 0 or > 999_999)
        {
            return "station is 0 or more";
        }

        // Only the format is checked here. The length rule lives in LengthIsRight so Check can
        // report it separately.
        if (!LicenceFormat.TryTime(Issued, out _) || !LicenceFormat.TryTime(ValidUntil, out _))
        {
            return "issued and valid-until are RFC 3339 UTC to the second";
        }

        return Nonce is not null && LicenceFormat.Nonce().IsMatch(Nonce)
            ? null
            : "nonce is 32 lower-case hex characters";
    }

    /// <summary>The exact text that is signed and read back, lines joined by newlines.
    /// Rebuilt from the fields, seat and station as invariant decimals.</summary>
    public string Canonical()
    {
        // Canonical throws on any malformed field, so callers must run Problem first when the
        // fields are untrusted.
        if (Problem() is { } problem)
        {
            throw new InvalidOperationException("licence: " + problem);
        }

        string[] lines =
        [
            Trial ? TrialHeader : Header,
            $"key: {Key}",
            $"customer: {Customer}",
            $"register: {Register}",
            $"seat: {Seat.ToString(CultureInfo.InvariantCulture)}",
            $"station: {Station.ToString(CultureInfo.InvariantCulture)}",
            $"issued: {Issued}",
            $"valid-until: {ValidUntil}",
        ];
        // The kind line sits before the nonce, at index 8, which is exactly where Parse looks for
        // it.
        string[] body = Trial
            ? [.. lines, "kind: trial", $"nonce: {Nonce}"]
            : [.. lines, $"nonce: {Nonce}"];
        return string.Join('\n', body);
    }

    /// <summary>Parse the text back into a licence, or null when the body does not line
    /// up to it exactly: not the format's header, a field missing or out of place, a
    /// number out of range, a malformed field, or a body that does not canonicalise back
    /// to the input.</summary>
    public static Licence? Parse(string? text)
    {
        if (text is null)
        {
            return null;
        }

        // Splitting on '\n' alone means a trailing newline or CRLF endings leave an extra line or
        // a '\r'. That makes the count or the canonical comparison fail. Empty text still yields
        // one element, so body[0] is safe.
        var body = text.Split('\n');
        // Both shapes are exact: a plain licence is its nine lines, a trial licence is
        // its ten.
        bool trial = body[0] == TrialHeader;
        // A trial needs both its header and its kind line. Any other first line must be the plain
        // header.
        if (trial ? body.Length != 10 || body[8] != "kind: trial"
                  : body.Length != 9 || body[0] != Header)
        {
            return null;
        }

        // A trial body's nonce line joins back after the kind line is dropped, so
        // both cases read the same fields.
        if (trial)
        {
            // This yields nine lines: header, seven fields, nonce.
            body = [.. body[..8], body[9]];
        }

        var key = LicenceFormat.Field(body[1], "key");
        var customer = LicenceFormat.Field(body[2], "customer");
        var register = LicenceFormat.Field(body[3], "register");
        var seat = LicenceFormat.Field(body[4], "seat");
        var station = LicenceFormat.Field(body[5], "station");
        var issued = LicenceFormat.Field(body[6], "issued");
        var validUntil = LicenceFormat.Field(body[7], "valid-until");
        var nonce = LicenceFormat.Field(body[8], "nonce");
        // The digit patterns run before Number, so Number only ever sees digit strings.
        if (key is null || customer is null || register is null || seat is null || station is null
            || issued is null || validUntil is null || nonce is null
            || !LicenceFormat.Positive().IsMatch(seat) || !LicenceFormat.Count().IsMatch(station))
        {
            return null;
        }

        var licence = new Licence(key, customer, register, LicenceFormat.Number(seat), LicenceFormat.Number(station), issued, validUntil, nonce)
        {
            Trial = trial,
        };
        // The && short-circuits, so Canonical never throws here. The text comparison rejects
        // leading zeros, extra spaces, '\r' and trailing lines.
        return licence.Problem() is null && licence.Canonical() == text ? licence : null;
    }

    /// <summary>Check a signed licence against the trusted keys, this customer and this
    /// register. <paramref name="nonce"/> is the register's pending request: when given,
    /// the licence must answer it, otherwise the result is
    /// <see cref="LicenceProblem.WrongNonce"/>; null leaves the licence's nonce
    /// unconstrained.</summary>
    public static LicenceCheck Check(SignedText? signed, LicenceKeySet keys, string customerKey,
        string registerFingerprint, string? nonce = null)
    {
        ArgumentNullException.ThrowIfNull(keys);
        if (signed is null)
        {
            return new LicenceCheck(LicenceProblem.Missing, null);
        }

        var licence = Parse(signed.Text);
        if (licence is null)
        {
            return new LicenceCheck(LicenceProblem.Malformed, null);
        }

        // Retirement is checked before lookup, so a retired key reports RetiredKey even if it is
        // still listed.
        if (keys.IsRetired(licence.Key))
        {
            return new LicenceCheck(LicenceProblem.RetiredKey, licence);
        }

        if (keys.KeyFor(licence.Key) is not { } key)
        {
            return new LicenceCheck(LicenceProblem.UnknownKey, licence);
        }

        // The signature covers the received text under the "site-licence" label. Parse has already
        // proved this text equals the canonical form.
        if (!LicenceFormat.Verify(key, "site-licence", signed.Text, signed.Signature))
        {
            return new LicenceCheck(LicenceProblem.BadSignature, licence);
        }

        // Customer and register are judged only after the signature verifies, so only signed
        // fields decide. Comparisons are ordinal with no case folding.
        if (!string.Equals(licence.Customer, customerKey, StringComparison.Ordinal))
        {
            return new LicenceCheck(LicenceProblem.OtherCustomer, licence);
        }

        if (!string.Equals(licence.Register, registerFingerprint, StringComparison.Ordinal))
        {
            return new LicenceCheck(LicenceProblem.OtherRegister, licence);
        }

        // Length is judged from the signed times alone. Whether the licence has expired against
        // the clock is left to the caller.
        if (!licence.LengthIsRight)
        {
            return new LicenceCheck(LicenceProblem.WrongLength, licence);
        }

        // A null nonce skips this step, so any nonce is accepted when no request is pending.
        if (nonce is not null && !string.Equals(licence.Nonce, nonce, StringComparison.Ordinal))
        {
            return new LicenceCheck(LicenceProblem.WrongNonce, licence);
        }

        return new LicenceCheck(LicenceProblem.None, licence);
    }
}
