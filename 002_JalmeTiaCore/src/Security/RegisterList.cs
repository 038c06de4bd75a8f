namespace JalmeTia.Core.Security;

/// <summary>
/// The shop's list of registers, one record per number, in number order. It is never changed in
/// place: <see cref="With"/> gives the list with records replaced.
/// </summary>
public sealed class RegisterList
{
    public RegisterList(IEnumerable<RegisterRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        // A later record of one number stands in place of an earlier one.
        Records = [.. records.GroupBy(r => r.Station).Select(g => g.Last()).OrderBy(r => r.Station)];
    }

    public IReadOnlyList<RegisterRecord> Records { get; }

    public bool IsEmpty => Records.Count == 0;

    /// <summary>The registers not taken out of use.</summary>
    public IEnumerable<RegisterRecord> InUse => Records.Where(r => !r.IsRetired);

    /// <summary>The highest number on the list, in use or not; 0 for an empty list.</summary>
    public int HighestNumber => Records.Count == 0 ? 0 : Records[^1].Station;

    public RegisterRecord? Find(int station) => Records.FirstOrDefault(r => r.Station == station);

    /// <summary>Whether the number is on the list, in use or not: a number is never given out twice.</summary>
    public bool Knows(int station) => Find(station) is not null;

    /// <summary>Whether the register was taken out of use; false for a number the list does not hold.</summary>
    public bool IsRetired(int station) => Find(station) is { IsRetired: true };

    /// <summary>Why the list does not let <paramref name="station"/> in: not on it, or taken out of
    /// use; null when it is on it and in use.</summary>
    public string? WhyNotAdmitted(int station) => Find(station) switch
    {
        null => RegisterRecord.DefaultName(station) + " is not on this register's list of registers.",
        { IsRetired: true } record => record.Label + " was taken out of use: nothing it sends counts.",
        _ => null,
    };

    /// <summary>Whether the register is on the list and in use.</summary>
    public bool Admits(int station) => WhyNotAdmitted(station) is null;

    /// <summary>The register's label, or its default name when the list does not hold it.</summary>
    public string Label(int station) => Find(station)?.Label ?? RegisterRecord.DefaultName(station);

    /// <summary>The number a new register is given: the next after both the list's highest and
    /// <paramref name="atLeast"/>.</summary>
    public int NextNumber(int atLeast) => Math.Max(HighestNumber, atLeast) + 1;

    /// <summary>
    /// What already goes by <paramref name="name"/>, said as a sentence, or null when nothing does.
    /// Names are compared trimmed and without regard to case, against the name each register shows;
    /// the registers numbered in <paramref name="except"/> are left out.
    /// </summary>
    public string? NameTaken(string name, params int[] except)
    {
        ArgumentNullException.ThrowIfNull(name);
        var wanted = name.Trim();
        var holder = Records.FirstOrDefault(r => !except.Contains(r.Station) && string.Equals(
            RegisterRecord.IsDefaultName(r.Name) ? RegisterRecord.DefaultName(r.Station) : r.Name!.Trim(), wanted, StringComparison.OrdinalIgnoreCase));
        return holder is null ? null : $"{holder.Label} is called {wanted} already.";
    }

    /// <summary>This list with <paramref name="records"/> in it, each in place of the record of its number.</summary>
    public RegisterList With(IEnumerable<RegisterRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        return new RegisterList(Records.Concat(records));
    }

    /// <summary>
    /// What the list says of an entry <paramref name="signer"/> signed as its <paramref name="seq"/>th:
    /// accepted while its key is admitted to its register and, once revoked, up to the last entry the
    /// revocation left counting.
    /// </summary>
    public TrustVerdict Check(RegisterIdentity signer, long seq)
    {
        ArgumentNullException.ThrowIfNull(signer);
        if (Find(signer.Station) is not { } record) return TrustVerdict.UnknownRegister;
        if (record.Keys.FirstOrDefault(k => string.Equals(k.PublicKey, signer.PublicKey, StringComparison.Ordinal)) is not { } key)
            return TrustVerdict.KeyNotAdmitted;
        return key.Revoked && seq > (key.LastSeq ?? 0) ? TrustVerdict.Revoked : TrustVerdict.Accepted;
    }
}
