using System.Globalization;
using System.Text.RegularExpressions;
using JalmeTia.Core.Security;

namespace JalmeTia.Core.Site;

/// <summary>One fingerprint's seat: a key fingerprint and the seat it holds.</summary>
public sealed record SeatHolder(string Fingerprint, int Seat);

/// <summary>The signed seat list: how many seats a licence key allows a customer, and which key
/// fingerprints hold them.</summary>
public sealed record SeatList(string Key, string Customer, string Issued, int Seats,
    IReadOnlyList<SeatHolder> Holders)
{
    /// <summary>What the first line of a signed seat list says — changing it means a different format.</summary>
    public const string Header = "GT-Mall-Manager seats v1";

    /// <summary>How long after a register key was admitted the list has to be issued before it may
    /// report that key's seat as gone.</summary>
    public static readonly TimeSpan KnowsAfter = TimeSpan.FromMinutes(10);

    /// <summary>
    /// \z rather than $ so that a trailing newline cannot slip through; seats run from 1 to 999999,
    /// with no leading zero.
    /// </summary>
    private static readonly Regex HolderLine =
        new(@"^([0-9a-f]{64}) ([1-9][0-9]{0,5})\z", RegexOptions.CultureInvariant);

    /// <summary>When the list was signed.</summary>
    public DateTimeOffset IssuedAt => LicenceFormat.ParseTime(Issued);

    /// <summary>Whether this list counts the holder of <paramref name="fingerprint"/>, compared
    /// ordinally.</summary>
    public bool Lists(string fingerprint)
        => Holders.Any(h => string.Equals(h.Fingerprint, fingerprint, StringComparison.Ordinal));

    /// <summary>Whether <i>this list</i> shows <paramref name="register"/>'s current key NOT held:
    /// only for a register that is not retired, when the list was issued at least
    /// <see cref="KnowsAfter"/> after that key was admitted, and while a seat stands free.</summary>
    public bool ShowsGone(RegisterRecord register)
    {
        ArgumentNullException.ThrowIfNull(register);
        // A retired register has no seat to lose, so no list ever shows it as gone.
        if (register.IsRetired) { return false; }
        RegisterKey? current = register.Current;
        // The list has to be issued at least ten minutes after the key was admitted, so a list
        // from before it could know the key does not count. A full list says nothing either, since
        // the key may simply be waiting for a seat.
        return current is not null
            && current.AdmittedAt + KnowsAfter <= IssuedAt
            && Holders.Count < Seats
            && !Lists(new RegisterIdentity(register.Station, current.PublicKey).Fingerprint);
    }

    /// <summary>Why the list cannot be signed; null when it can.</summary>
    public string? Problem()
    {
        if (!LicenceKeyId.IsWellFormed(Key)) { return "key is a licence key id: 16 lower-case hex characters"; }
        if (Customer is null || !LicenceFormat.Customer().IsMatch(Customer)) { return "customer is a customer key"; }
        if (!LicenceFormat.TryTime(Issued, out _)) { return "issued is RFC 3339 UTC to the second"; }
        // The upper bound fits the six digits that the holder lines allow.
        if (Seats is < 0 or > 999_999) { return "seats is 0 or more"; }
        if (Holders is null) { return "the holders are a list"; }
        for (int i = 0; i < Holders.Count; i++)
        {
            SeatHolder holder = Holders[i];
            bool wellFormed = holder is not null
                && holder.Fingerprint is not null && LicenceFormat.Fingerprint().IsMatch(holder.Fingerprint)
                && holder.Seat is >= 1 and <= 999_999;
            if (!wellFormed) { return "each holder is a key fingerprint and a seat of 1 or more"; }
            // Sorting by strictly increasing ordinal order rules out duplicates too, so each
            // fingerprint can appear only once.
            if (i > 0 && string.CompareOrdinal(Holders[i - 1].Fingerprint, holder.Fingerprint) >= 0)
            { return "the holders are sorted by fingerprint, none twice"; }
        }
        return null;
    }

    /// <summary>The text a seat list is signed over, lines ending LF: the header, then key, customer,
    /// issued, seats, then the holders — one per line, <c>{fingerprint} {seat}</c> — sorted by
    /// fingerprint, NO trailing LF.</summary>
    public string Canonical()
    {
        string? problem = Problem();
        if (problem is not null) { throw new InvalidOperationException($"seat list: {problem}"); }
        var lines = new List<string>(5 + Holders.Count)
        {
            Header,
            $"key: {Key}",
            $"customer: {Customer}",
            $"issued: {Issued}",
            $"seats: {Seats.ToString(CultureInfo.InvariantCulture)}"
        };
        lines.AddRange(Holders.Select(h => $"{h.Fingerprint} {h.Seat.ToString(CultureInfo.InvariantCulture)}"));
        return string.Join('\n', lines);
    }

    /// <summary>The seat list a signed text holds, or null when the text is not one: the header, and
    /// every line accounted for. The holder group may be empty.</summary>
    public static SeatList? Parse(string? text)
    {
        if (text is null) { return null; }
        string[] lines = text.Split('\n');
        // Exactly five lines means a list with no holders; a trailing LF would add an empty line
        // and fail the holder pattern.
        if (lines.Length < 5 || lines[0] != Header) { return null; }   // 5 = header + the four fixed
        string? key = LicenceFormat.Field(lines[1], "key");
        string? customer = LicenceFormat.Field(lines[2], "customer");
        string? issued = LicenceFormat.Field(lines[3], "issued");
        string? seatsRaw = LicenceFormat.Field(lines[4], "seats");
        if (key is null || customer is null || issued is null || seatsRaw is null
            || !LicenceFormat.Count().IsMatch(seatsRaw))
        { return null; }
        // Every line after the fixed ones has to be a holder; one bad line refuses the whole list.
        var holders = new List<SeatHolder>(lines.Length - 5);
        foreach (string line in lines.Skip(5))
        {
            Match pair = HolderLine.Match(line);
            if (!pair.Success) { return null; }
            holders.Add(new SeatHolder(pair.Groups[1].Value, LicenceFormat.Number(pair.Groups[2].Value)));
        }
        var candidate = new SeatList(key, customer, issued, LicenceFormat.Number(seatsRaw), holders);
        // The signature covers this exact canonical string, so the only accepted input IS that string
        // — holders sorted and distinct, shape re-checked by Problem.
        return candidate.Problem() is null && candidate.Canonical() == text ? candidate : null;
    }

    /// <summary>Checks a signed seat list against the trust store: the <c>site-seats</c> signature by
    /// the list's key, a retired key's lists are not authority, and the list has to be for
    /// <paramref name="customerKey"/>. Precedence: missing, malformed, retired key, unknown key,
    /// bad signature, other customer.</summary>
    public static SeatListCheck Check(SignedText? signed, LicenceKeySet keys, string customerKey)
    {
        ArgumentNullException.ThrowIfNull(keys);
        if (signed is null) { return new SeatListCheck(LicenceProblem.Missing, null); }
        SeatList? list = Parse(signed.Text);
        if (list is null) { return new SeatListCheck(LicenceProblem.Malformed, null); }
        // Retirement is checked before lookup, so a retired key is reported as retired even when
        // its public key is still known.
        if (keys.IsRetired(list.Key)) { return new SeatListCheck(LicenceProblem.RetiredKey, list); }
        string? publicKey = keys.KeyFor(list.Key);
        if (publicKey is null) { return new SeatListCheck(LicenceProblem.UnknownKey, list); }
        // The customer is compared only after the signature is good, so "other customer" always
        // refers to a genuine list.
        if (!LicenceFormat.Verify(publicKey, "site-seats", signed.Text, signed.Signature))
        { return new SeatListCheck(LicenceProblem.BadSignature, list); }
        if (!string.Equals(list.Customer, customerKey, StringComparison.Ordinal))
        { return new SeatListCheck(LicenceProblem.OtherCustomer, list); }
        return new SeatListCheck(LicenceProblem.None, list);
    }
}
