using System.Globalization;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using JalmeTia.Core.Site;
namespace JalmeTia.Core.Security;
/// <summary>Why this register can no longer do its job, and how this machine learned it.</summary>
/// <remarks>
///   This machine can learn it from the shop's own register list or from the website withdrawing the
///   key. Another register can report it, or this computer can find it has a key the list does not
///   name.
/// </remarks>
/// <param name="Where">Where this machine saw it - the website's name when the source is the site.</param>
public sealed partial record RegisterRemoval(RemovalSource Source, DateTimeOffset LearnedAt,
    string Where, DateTimeOffset RemovedAt, string? By = null, string? Why = null)
{
    /// <summary>The site's own word for itself.</summary>
    public const string SiteName = "Kestrel's website";
    /// <summary>What this page always says the machine cannot now do.</summary>
    public const string CannotSell = "It can look things up and print reports, but it can't sell.";
    public const string ThisComputer = "this computer";
    /// <summary>The site said so - the proof came to this machine itself.</summary>
    public static RegisterRemoval BySite(SiteRevocation revocation)
    {
        ArgumentNullException.ThrowIfNull(revocation);
        // When the site gives no revocation time, the moment this machine learned it stands in as
        // the removal date.
        return new(RemovalSource.Site, revocation.LearnedAt, SiteName,
            revocation.RevokedAt ?? revocation.LearnedAt, Why: revocation.RevokedWhy);
    }
    /// <summary>
    ///   Another register reporting a retirement. It is never this machine's own verdict.
    /// </summary>
    public static RegisterRemoval ByRegister(string label, DateTimeOffset learnedAt, string? why)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        // Another register's report carries no time of its own, so the learned time doubles as the
        // removal date, and no one is named.
        return new(RemovalSource.OtherRegister, learnedAt, label, learnedAt, By: null, Why: why);
    }
    /// <summary>Retired ON this machine's own register list - the list the shop publishes itself.</summary>
    public static RegisterRemoval? FromList(RegisterList list, int thisRegister, string where,
        DateTimeOffset learnedAt)
    {
        ArgumentNullException.ThrowIfNull(list);
        // A register the list does not name, or names without a retirement, gives null rather than
        // a removal.
        var retirement = list.Find(thisRegister)?.Retired;
        return retirement is null ? null : FromRetirement(retirement, where, learnedAt);
    }
    /// <summary>The shop's own list retired this register ON this machine.</summary>
    public static RegisterRemoval FromRetirement(RegisterRetirement retired, string where,
        DateTimeOffset learnedAt)
    {
        ArgumentNullException.ThrowIfNull(retired);
        // The reason opens with the replacement's default name so that ReplacedBy can read it
        // back, as in "replaced by Register 1002: new drawer".
        var why = retired.ReplacedBy is { } number
            ? $"replaced by {RegisterRecord.DefaultName(number)}"
            : "taken out of use";
        // The retirement's own date and person are kept, while the learned time is when this
        // machine heard of it.
        return new(RemovalSource.OwnList, learnedAt, where ?? "another register of the shop",
            retired.At, retired.By, string.IsNullOrWhiteSpace(retired.Reason) ? why :
            $"{why}: {retired.Reason.Trim()}");
    }
    /// <summary>
    /// Found by this computer itself, so the find time is also the removal date and no person is
    /// named.
    /// </summary>
    public static RegisterRemoval KeyNotOnOwnList(DateTimeOffset foundAt) => new(
        RemovalSource.OwnKey, foundAt, ThisComputer, foundAt, By: null,
        Why: "it has a new key the shop's register list does not name");
    /// <summary>
    ///   The page, in plain words. A key that is NOT the one the shop has says something else,
    ///   because that is not someone retiring this register.
    /// </summary>
    public string Describe(TimeZoneInfo? zone = null)
    {
        // The change is dated in the register's own zone, not copied across as a foreign offset.
        var local = TimeZoneInfo.ConvertTime(RemovedAt, zone ?? TimeZoneInfo.Local);
        var when = local.ToString("d MMM yyyy", CultureInfo.InvariantCulture) + " at "
            + Sync.ShopCoverage.Time(local);

        // A key the list does not name is not a retirement, so it gets its own wording and never
        // the "taken out of use" sentence.
        if (Source == RemovalSource.OwnKey)
            return "This computer is no longer the register the shop knows by its number: it has a new key, and the " +
                "shop's register list still names the old one (found on " + when + "). Nothing it " +
                $"recorded now could be signed as that register's. {CannotSell}";

        var by = By;
        // By and Why are each optional; all four pairings give a bracket that reads naturally, or
        // nothing at all.
        var closing = (string.IsNullOrEmpty(by), string.IsNullOrEmpty(Why)) switch
        {
            (false, false) => $" ({Why}, by {by})",
            (false, true) => $" (by {by})",
            (true, false) => $" ({Why})",
            _ => "",
        };
        return $"This register is no longer active - it was taken out of use on {Where} on {when}" +
            closing + $". {CannotSell}";
    }
    /// <summary>Whether the register was replaced rather than just taken out of use.</summary>
    [JsonIgnore]
    public bool WasReplaced => ReplacedBy is not null || (Why?.Trim().Equals("replaced",
        StringComparison.OrdinalIgnoreCase) ?? false);
    /// <summary>
    ///   Which register replaced it, when it was retired and taken over rather than just switched
    ///   off. Derived from the reason the register list recorded ("replaced by Register
    ///   1002"), rather than stored again and risk parting from it.
    /// </summary>
    [JsonIgnore]
    public string? ReplacedBy => Why is { } why && ReplacedByPattern().Match(why) is { Success: true } match
        ? RegisterRecord.DefaultName(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture))
        : null;
    /// <summary>
    /// Matches only the form FromRetirement writes, up to six digits, so int.Parse on the group
    /// cannot overflow.
    /// </summary>
    [GeneratedRegex(@"\breplaced by Register (\d{1,6})\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ReplacedByPattern();
    /// <summary>
    ///   The day this register was replaced, rather than simply taken out of use.
    ///   Null when not replaced.
    /// </summary>
    public string? ReplacedOn(TimeZoneInfo? zone = null) =>
        WasReplaced && Source != RemovalSource.OwnKey
            ? TimeZoneInfo.ConvertTime(RemovedAt, zone ?? TimeZoneInfo.Local)
                .ToString("d MMM yyyy", CultureInfo.InvariantCulture)
            : null;
    /// <summary>
    /// Uses the universal "u" format in invariant culture, so this text does not depend on the zone
    /// or the culture.
    /// </summary>
    public override string ToString() =>
        $"{Source}: removed on {Where} at {RemovedAt.ToString("u", CultureInfo.InvariantCulture)}";
}
