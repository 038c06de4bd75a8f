namespace JalmeTia.Core.Site;

/// <summary>
/// The one rule a licence is judged by, for this register and for a register it meets: signed by
/// a trusted key, for this shop and for that register's key, not run out on the licence clock, and
/// not left out by the seat statement issued since.
/// </summary>
public static class LicenceRule
{
    /// <summary>How close to its end a licence is said to be running out.</summary>
    public static readonly TimeSpan WarnWithin = TimeSpan.FromDays(7);

    /// <summary>Where this register's own licence leaves it, as of <paramref name="now"/> on the licence clock.</summary>
    public static OwnLicence Own(LicenceKeySet keys, string customerKey, string fingerprint, SignedText? licence,
        SignedText? seats, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(keys);
        var seatList = SeatList.Check(seats, keys, customerKey) is { Good: true } seatCheck ? seatCheck.List : null;
        var check = Licence.Check(licence, keys, customerKey, fingerprint);
        if (!check.Good) return new OwnLicence(LicenceStanding.NoLicence, check.Problem, check.Licence, seatList, null);
        var held = check.Licence!;
        // Run out at the exact valid-until second: a licence has no grace.
        if (now >= held.ValidUntilAt) return new OwnLicence(LicenceStanding.RanOut, LicenceProblem.None, held, seatList, TimeSpan.Zero);
        // Only a seat statement issued since the licence can know this register's key.
        if (seatList is not null && seatList.IssuedAt >= held.IssuedAt && !seatList.Lists(fingerprint))
            return new OwnLicence(LicenceStanding.NoSeat, LicenceProblem.None, held, seatList, held.ValidUntilAt - now);
        return new OwnLicence(LicenceStanding.Selling, LicenceProblem.None, held, seatList, held.ValidUntilAt - now);
    }

    /// <summary>
    /// Where the licence another register showed leaves it, under this register's keys and seat
    /// statement - the keys first brought up to any newer statement it showed, which the release key
    /// has to have signed.
    /// </summary>
    public static OwnLicence Peer(LicenceKeySet keys, string releasePublicKey, string customerKey, DateTimeOffset now,
        SignedText? seats, string peerFingerprint, LicenceShown shown)
    {
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(shown);
        if (shown.Keys is { } statement && keys.Adopt(statement, releasePublicKey) is { Adopted: true } adoption)
            keys = adoption.Keys;
        return Own(keys, customerKey, peerFingerprint, shown.Licence, seats, now);
    }
}
