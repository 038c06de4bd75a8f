using System.Globalization;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace JalmeTia.Core.Security;

/// <summary>What a key's record says of itself beyond its fields.</summary>
public sealed partial record RegisterKey
{
    /// <summary>Whether the key was revoked: entries it signed after <see cref="LastSeq"/> count for nothing.</summary>
    [JsonIgnore]
    public bool Revoked => RevokedAt is not null;
}

/// <summary>
/// One register on the shop's list: its number, every key it was admitted with (the revoked ones
/// kept, so what they signed can still be read), the name it was given, and its retirement once it is
/// taken out of use. A record is replaced whole on every change; the change carries its approval in
/// <see cref="Proof"/>.
/// </summary>
public sealed partial record RegisterRecord(int Station, IReadOnlyList<RegisterKey> Keys, string? Name, RegisterRetirement? Retired)
{
    /// <summary>What the log keys every register's record under, before the number.</summary>
    public const string EntryPrefix = "register:";

    /// <summary>What made this change count on a register that did not make it.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RegisterChangeProof? Proof { get; init; }

    /// <summary>The name a register has until it is given one: "Register 4".</summary>
    public static string DefaultName(int station) => "Register " + station.ToString(CultureInfo.InvariantCulture);

    /// <summary>Whether <paramref name="name"/> says nothing of its own: none, blank, or a register's
    /// default name.</summary>
    public static bool IsDefaultName(string? name) => string.IsNullOrWhiteSpace(name) || DefaultNamePattern().IsMatch(name.Trim());

    /// <summary>The key the log holds the register's record under.</summary>
    public static string EntryKey(int station) => EntryPrefix + station.ToString(CultureInfo.InvariantCulture);

    [GeneratedRegex(@"^Register [0-9]+\z", RegexOptions.CultureInvariant)]
    private static partial Regex DefaultNamePattern();

    /// <summary>"Register 4", or "Register 4 (Front desk)" once it has a name of its own.</summary>
    [JsonIgnore]
    public string Label => IsDefaultName(Name) ? DefaultName(Station) : DefaultName(Station) + " (" + Name!.Trim() + ")";

    [JsonIgnore]
    public bool IsRetired => Retired is not null;

    /// <summary>Whether the register is out of use: taken out, for good.</summary>
    [JsonIgnore]
    public bool IsOutOfUse => IsRetired;

    /// <summary>"In use" or "Out of use".</summary>
    [JsonIgnore]
    public string Status => IsOutOfUse ? "Out of use" : "In use";

    /// <summary>The key the register signs with now: the last admitted that is not revoked; null when none is.</summary>
    [JsonIgnore]
    public RegisterKey? Current => Keys.LastOrDefault(k => !k.Revoked);

    /// <summary>The record with <paramref name="publicKey"/> admitted, by <paramref name="by"/> at <paramref name="at"/>.</summary>
    public RegisterRecord Admit(string publicKey, string by, DateTimeOffset at)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(publicKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(by);
        return this with { Keys = [.. Keys, new RegisterKey(publicKey, at, by)] };
    }

    /// <summary>
    /// The record taken out of use: retired at <paramref name="lastSeq"/>, the last of its entries
    /// that counts, and every key still live revoked there with it.
    /// </summary>
    public RegisterRecord Retire(long lastSeq, string by, DateTimeOffset at, int? replacedBy = null, bool stolen = false, string? reason = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(by);
        var why = string.IsNullOrWhiteSpace(reason) ? "taken out of use" : reason.Trim();
        return this with
        {
            Keys = [.. Keys.Select(k => k.Revoked ? k : k with { RevokedAt = at, RevokedBy = by, RevokedWhy = why, LastSeq = lastSeq })],
            Retired = new RegisterRetirement(at, by, lastSeq, replacedBy) { Stolen = stolen, Reason = reason },
        };
    }

    /// <summary>The record as it is signed: this record without its own proof.</summary>
    public string SignedContent() => System.Text.Json.JsonSerializer
        .Serialize(this with { Proof = null }, RecordCanonical.Options);

    /// <summary>Why this is not a sound register record; null when it is: a number of 1 or more, and
    /// register keys, none twice.</summary>
    public string? Problem()
    {
        if (Station < 1) return "a register's number is 1 or more";
        if (Keys is null || Keys.Any(k => k is null || new RegisterIdentity(Station, k.PublicKey).Problem() is not null))
            return DefaultName(Station) + "'s keys are register keys";
        if (Keys.Select(k => k.PublicKey).Distinct(StringComparer.Ordinal).Count() != Keys.Count)
            return DefaultName(Station) + " holds one key twice";
        return null;
    }

    public override string ToString() => Label + (IsRetired ? " (out of use)" : string.Empty);
}
