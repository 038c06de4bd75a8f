using System.Text.RegularExpressions;
using JalmeTia.Core.Security;

namespace JalmeTia.Core.Site;

/// <summary>One licence key a statement trusts: its id and the public key it stands for.</summary>
public sealed record LicenceTrust(string Id, string PublicKey);

/// <summary>A statement, signed by the release key, of which licence keys are trusted and which are retired.</summary>
public sealed partial record LicenceKeyRoll(int Sequence, string Issued, IReadOnlyList<LicenceTrust> Trust, IReadOnlyList<string> Retired)
{
    public const string Header = "GT-Mall-Manager licence keys v1";

    [GeneratedRegex(@"^trust: ([0-9a-f]{16}) (p256:v1:[A-Za-z0-9+/]+={0,2})\z")] private static partial Regex TrustLine();
    [GeneratedRegex(@"^retired: ([0-9a-f]{16})\z")] private static partial Regex RetiredLine();

    /// <summary>The first thing wrong with this statement, or null when there is nothing wrong with it.</summary>
    /// <remarks>The same rules <see cref="Parse"/> reads it by, so a statement that names itself here is one nothing will take.</remarks>
    public string? Problem()
    {
        // The upper bound keeps the sequence to at most nine digits, so it always fits in an int
        // when parsed.
        if (Sequence < 1 || Sequence > 999_999_999) { return "sequence is 1 or more"; }
        if (!LicenceFormat.TryTime(Issued, out _)) { return "issued is RFC 3339 UTC to the second"; }
        if (Trust is null || Trust.Count == 0) { return "a statement trusts at least one key"; }
        for (var i = 0; i < Trust.Count; i++)
        {
            var key = Trust[i];
            // The id must be the one derived from the key itself, so a statement cannot give a
            // known id to a different key.
            if (key is null || !LicenceKeyId.IsWellFormed(key.Id) || key.PublicKey is null
                || new RegisterIdentity(1, key.PublicKey).Problem() is not null || LicenceKeyId.Of(key.PublicKey) != key.Id
                || !key.PublicKey.StartsWith("p256:v1:", StringComparison.Ordinal))
            {
                return "each trusted key is a P-256 key with its own id";
            }
            // Strictly increasing ordinal order rules out duplicates and fixes one canonical
            // order, for example "0a..." before "0b...".
            if (i > 0 && string.CompareOrdinal(Trust[i - 1].Id, key.Id) >= 0) { return "the trusted keys are sorted by id, none twice"; }
        }
        if (Retired is null) { return "the retired ids are a list"; }
        for (var i = 0; i < Retired.Count; i++)
        {
            if (!LicenceKeyId.IsWellFormed(Retired[i])) { return "each retired id is a licence key id"; }
            if (i > 0 && string.CompareOrdinal(Retired[i - 1], Retired[i]) >= 0) { return "the retired ids are sorted, none twice"; }
        }
        return Trust.Any(t => Retired.Contains(t.Id, StringComparer.Ordinal)) ? "a retired key cannot also be trusted" : null;
    }

    /// <summary>The exact statement text, signatures aside. Throws when <see cref="Problem"/> has something to say.</summary>
    public string Canonical()
    {
        // Canonical form is only defined for a statement with no problem, so one with a problem
        // throws instead of producing text.
        _ = Problem() is { } problem ? throw new InvalidOperationException($"licence key roll: {problem}") : 0;
        var lines = new List<string> { Header, $"sequence: {Sequence.ToString(System.Globalization.CultureInfo.InvariantCulture)}", $"issued: {Issued}" };
        lines.AddRange(Trust.Select(t => $"trust: {t.Id} {t.PublicKey}"));
        lines.AddRange(Retired.Select(r => $"retired: {r}"));
        return string.Join('\n', lines);
    }

    /// <returns>The statement, or null when the text is not one this build reads.</returns>
    /// <remarks>
    /// Trusted keys come first and retired ids after them; once a retired id has been read, only more retired ids may follow.
    /// The text must be exactly the statement's own canonical form.
    /// </remarks>
    public static LicenceKeyRoll? Parse(string text)
    {
        if (text is null) { return null; }
        var lines = text.Split('\n');
        // Four lines are the least a statement can be: header, sequence, issued and at least one
        // trust line.
        if (lines.Length < 4 || lines[0] != Header) { return null; }
        var sequence = LicenceFormat.Field(lines[1], "sequence");
        var issued = LicenceFormat.Field(lines[2], "issued");
        if (sequence is null || issued is null || !LicenceFormat.Sequence().IsMatch(sequence)) { return null; }

        var trust = new List<LicenceTrust>();
        var retired = new List<string>();
        foreach (var line in lines.Skip(3))
        {
            // Once any retired line has been read, a trust line no longer matches here and falls
            // to the retired test, so it fails and the whole text is refused.
            if (retired.Count == 0 && TrustLine().Match(line) is { Success: true } t)
            {
                trust.Add(new LicenceTrust(t.Groups[1].Value, t.Groups[2].Value));
            }
            else if (RetiredLine().Match(line) is { Success: true } r)
            {
                retired.Add(r.Groups[1].Value);
            }
            else { return null; }
        }
        var parsed = new LicenceKeyRoll(LicenceFormat.Number(sequence), issued, trust, retired);
        // Requiring the text to equal its own canonical form rejects trailing newlines, CR line
        // ends, extra spaces and anything else that would let two different texts read as the same
        // statement.
        return parsed.Problem() is null && parsed.Canonical() == text ? parsed : null;
    }

    /// <summary>The statement the release key signed, or null when it did not.</summary>
    public static LicenceKeyRoll? Verify(string? releasePublicKey, SignedText? signed)
        => signed is null || Parse(signed.Text) is not { } parsed || !LicenceFormat.Verify(releasePublicKey, "licence-key-roll", signed.Text, signed.Signature)
            ? null
            : parsed;
}

/// <summary>Which public keys a licence is read by, and which no number of signatures will make it read one by again.</summary>
public sealed class LicenceKeySet
{
    private readonly Dictionary<string, string> _trusted;
    private readonly HashSet<string> _retired;

    private LicenceKeySet(int sequence, Dictionary<string, string> trusted, HashSet<string> retired, SignedText? statement)
    {
        Sequence = sequence;
        _trusted = trusted;
        _retired = retired;
        Statement = statement;
    }

    /// <summary>The sequence of the statement this set was adopted from, or the one it was built with.</summary>
    public int Sequence { get; }

    /// <summary>The public key each trusted key id means.</summary>
    public IReadOnlyDictionary<string, string> Trusted => _trusted;

    /// <summary>The key ids that are not read by any more.</summary>
    public IReadOnlySet<string> Retired => _retired;

    /// <summary>The statement this set was last brought up from, nothing when it was never rolled.</summary>
    public SignedText? Statement { get; }

    /// <summary>A set built from the keys a build ships, less the ids it has been told are retired.</summary>
    public static LicenceKeySet Built(IEnumerable<string> publicKeys, IEnumerable<string> retiredIds, int sequence)
    {
        ArgumentNullException.ThrowIfNull(publicKeys);
        ArgumentNullException.ThrowIfNull(retiredIds);
        // Zero is allowed here, so a built-in set at sequence 0 is overtaken by any valid
        // statement, whose sequence is at least 1.
        ArgumentOutOfRangeException.ThrowIfNegative(sequence);
        var retired = new HashSet<string>(retiredIds, StringComparer.Ordinal);
        if (retired.Any(id => !LicenceKeyId.IsWellFormed(id))) { throw new ArgumentException("A retired licence key id is 16 lower-case hex characters.", nameof(retiredIds)); }
        var trusted = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in publicKeys)
        {
            var id = LicenceKeyId.Of(key);
            if (id.Length == 0) { throw new ArgumentException("A licence public key is a P-256 key, p256:v1:.", nameof(publicKeys)); }
            // A shipped key whose id is retired is left out of the trusted set, though the id
            // stays known as retired.
            if (!retired.Contains(id)) { trusted[id] = key; }
        }
        return new LicenceKeySet(sequence, trusted, retired, null);
    }

    /// <summary>The set a build reads by once <paramref name="stored"/> is brought up from the one it starts from.</summary>
    /// <remarks>Nothing stored is that same set, and so is one that is not one.</remarks>
    public static LicenceKeySet Load(LicenceKeySet built, SignedText? stored, string? releasePublicKey, out LicenceKeyRollOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(built);
        // With nothing stored, the built set is returned unchanged and reported as NotNewer.
        if (stored is null) { outcome = LicenceKeyRollOutcome.NotNewer; return built; }
        var adopted = built.Adopt(stored, releasePublicKey);
        outcome = adopted.Outcome;
        return adopted.Keys;
    }

    /// <returns>The public key an id stands for, or null when it is not one this set reads a licence by.</returns>
    public string? KeyFor(string? id) => id is not null && !_retired.Contains(id) && _trusted.TryGetValue(id, out var key) ? key : null;

    public bool IsRetired(string? id) => id is not null && _retired.Contains(id);

    /// <summary>The set a statement has brought this one up to, when it is one worth taking.</summary>
    /// <remarks>Nothing moves unless it is entirely right; a statement that would trust again a key already retired is as good as none at all.</remarks>
    public LicenceKeyAdoption Adopt(SignedText signed, string? releasePublicKey)
    {
        // Malformed is told apart from a bad signature by parsing before verifying, so a text that
        // is not a statement is never reported as badly signed.
        if (signed is null || LicenceKeyRoll.Parse(signed.Text) is null) { return new(LicenceKeyRollOutcome.Malformed, this); }
        if (LicenceKeyRoll.Verify(releasePublicKey, signed) is not { } statement) { return new(LicenceKeyRollOutcome.BadSignature, this); }
        if (statement.Sequence < Sequence) { return new(LicenceKeyRollOutcome.NotNewer, this); }
        if (statement.Sequence == Sequence)
        {
            // At an equal sequence, a set that came from a statement compares the exact signed
            // text; a built set has no text, so it compares the keys and retired ids themselves.
            var same = Statement is { } kept
                ? string.Equals(kept.Text, signed.Text, StringComparison.Ordinal)
                : statement.Trust.Count == _trusted.Count
                  && statement.Trust.All(t => _trusted.TryGetValue(t.Id, out var key) && key == t.PublicKey)
                  && _retired.SetEquals(statement.Retired);
            // Two different statements with the same sequence are a fork; the current set is kept
            // either way.
            return new(same ? LicenceKeyRollOutcome.Unchanged : LicenceKeyRollOutcome.Conflict, this);
        }
        // A newer statement must keep every id this set already retired; dropping one would let a
        // retired key be trusted again, so such a statement is refused outright.
        if (!_retired.IsSubsetOf(statement.Retired)) { return new(LicenceKeyRollOutcome.Unretires, this); }
        var retired = new HashSet<string>(statement.Retired, StringComparer.Ordinal);
        // Problem already refuses a statement that both trusts and retires an id, so this filter
        // drops nothing from a statement that got this far.
        var trusted = statement.Trust.Where(t => !retired.Contains(t.Id)).ToDictionary(t => t.Id, t => t.PublicKey, StringComparer.Ordinal);
        return new(LicenceKeyRollOutcome.Adopted, new LicenceKeySet(statement.Sequence, trusted, retired, signed));
    }

    /// <summary>The set this build ships with.</summary>
    public static LicenceKeySet BuiltIn { get; } = Built(GtKeys.LicencePublicKeys, GtKeys.LicenceRetiredKeyIds, sequence: 0);

    public override string ToString()
        => $"sequence {Sequence}: {string.Join(", ", _trusted.Keys.Order(StringComparer.Ordinal))}"
           + (_retired.Count == 0 ? string.Empty : " (retired " + string.Join(", ", _retired.Order(StringComparer.Ordinal)) + ")");
}

/// <summary>What a licence key roll was found to do, and the set a seat is left with.</summary>
public sealed record LicenceKeyAdoption(LicenceKeyRollOutcome Outcome, LicenceKeySet Keys)
{
    /// <summary>True when the statement was taken and <see cref="Keys"/> is the set it brought up.</summary>
    public bool Adopted => Outcome == LicenceKeyRollOutcome.Adopted;
}
