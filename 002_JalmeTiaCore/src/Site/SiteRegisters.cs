using System;
using System.Collections.Generic;
using System.Linq;
using JalmeTia.Core.Security;
using System.Text.Json.Serialization;

namespace JalmeTia.Core.Site;

/// <summary>
/// One till as the supplier's site lists it: its fingerprint, public key, pairing code, name, seat and when it was activated.
/// RevokedAt (with RevokedWhy) say when, and if given why, the till was taken out of use on the site.
/// Active is <c>RevokedAt == null</c>.
/// </summary>
public sealed record SiteRegister(string? Fingerprint, string? PublicKey, string? PairingCode, string? Name, int Seat, DateTimeOffset ActivatedAt, DateTimeOffset? RevokedAt, string? RevokedWhy)
{
    /// <summary>
    /// Excluded from JSON so it is always derived from RevokedAt and is never read or written on
    /// its own.
    /// </summary>
    [JsonIgnore]
    public bool Active => RevokedAt == null;
}

/// <summary>
/// What the supplier's site holds for one shop: when the list was made, the applied bundle refs, the registers, and how many
/// tills the shop pays for and uses.
/// </summary>
public sealed record SiteRegisterList(DateTimeOffset At, IReadOnlyList<string>? Applied, IReadOnlyList<SiteRegister>? Registers, int SeatsLicensed, int SeatsUsed)
{
    [JsonIgnore]
    public string SeatsText => $"the shop pays for {SeatsLicensed} {(SeatsLicensed == 1 ? "register" : "registers")} and uses {SeatsUsed}";
}

/// <summary>
/// A till from the site's list (<see cref="SiteRegisterNews.RetiredOnSite"/>) that the register still holds: the <see cref="Station"/> number
/// and label it has on the till, when it was taken out of use and why, and whether that was this till or another on the shop's network
/// (<see cref="Describe"/> says what that means).
/// </summary>
public sealed record SiteRetirement(int Station, string? Label, DateTimeOffset RevokedAt, string? Why, bool IsThisRegister)
{
    /// <summary>The note the register shows for a till taken out of use on the site. A null zone reads it in the register's own time.</summary>
    public string Describe(TimeZoneInfo? zone = null)
    {
        // Another till gets the shared sentence plus a request to retire it locally. Only this
        // till gets the note saying it can't sell.
        if (!IsThisRegister) return Happened(zone) + " Take it out of use here too (Alt-R) so the shop's registers agree.";

        return $"This register was taken out of use on Tallyfield's site on {On(zone)}{WhyText}. It can look things up and print reports, but it can't sell. To sell on it again, the owner adds it again at {"tallyfield.example"} (Add a register).";
    }

    /// <summary>The part of that note that says the till is out of use on the site, without the ending. A null zone reads it in the register's own time.</summary>
    public string Happened(TimeZoneInfo? zone = null) => $"{Label} was taken out of use on Tallyfield's site on {On(zone)}{WhyText}.";

    /// <summary>
    /// Only the date is kept, after converting to the zone. So the shown day can differ between
    /// zones, for example a late-evening UTC revocation reads as the next day further east.
    /// </summary>
    private string On(TimeZoneInfo? zone) => TimeZoneInfo.ConvertTime(RevokedAt, zone ?? TimeZoneInfo.Local).ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);

    private string WhyText => string.IsNullOrWhiteSpace(Why) ? string.Empty : " (" + Why + ")";
}

public static class SiteRegisterNews
{
    /// <summary>The registers still in use here whose current key the site lists as taken out of use.</summary>
    public static IReadOnlyList<SiteRetirement> RetiredOnSite(RegisterList list, SiteRegisterList site, int thisStation)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(site);

        // Only revoked entries with a fingerprint are keyed. For a repeated fingerprint the first
        // entry is kept.
        var retired = (site.Registers ?? Array.Empty<SiteRegister>()).Where(r => !r.Active && r.Fingerprint != null).GroupBy(r => r.Fingerprint!, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var out_ = new List<SiteRetirement>();
        foreach (var record in list.InUse)
        {
            var key = record.Current;
            // A till with no current key has nothing to match against the site's list and is
            // skipped.
            if (key == null) continue;
            // The fingerprint is worked out from the station number and the current public key, so
            // a till that has taken a new key no longer matches its old retired entry.
            var fingerprint = new RegisterIdentity(record.Station, key.PublicKey).Fingerprint;
            // RevokedAt is non-null here because only inactive entries, those with RevokedAt set,
            // are in the dictionary. A null reason becomes empty, which WhyText then leaves out.
            if (retired.TryGetValue(fingerprint, out var site_register)) out_.Add(new SiteRetirement(record.Station, record.Label, site_register.RevokedAt!.Value, site_register.RevokedWhy ?? string.Empty, record.Station == thisStation));
        }
        return out_;
    }
}
