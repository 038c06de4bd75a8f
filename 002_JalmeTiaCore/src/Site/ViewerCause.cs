using System.Globalization;
using JalmeTia.Core.Security;

namespace JalmeTia.Core.Site;

/// <summary>Why this register stopped selling: taken out of use, not licensed, or a version behind.</summary>
public sealed record ViewerCause
{
   private ViewerCause(RegisterRemoval? removal, LicenceLapse? lapse, VersionBehind? behind = null)
   {
      Removal = removal; Lapse = lapse;
      Behind = behind;
   }

   /// <summary>
   /// Each factory sets exactly one of Removal, Lapse and Behind, which Reason, Where, Describe and
   /// ToString all rely on.
   /// </summary>
   public static ViewerCause Of(VersionBehind behind) => new(null, null, behind ?? throw new ArgumentNullException(nameof(behind)));

   /// <summary>
   /// What this register's version is in relation to the newest one there is, where the register can say.
   /// </summary>
   public VersionBehind? Behind { get; }

   public static ViewerCause Of(RegisterRemoval removal) => new(removal ?? throw new ArgumentNullException(nameof(removal)), null);

   public static ViewerCause Of(LicenceLapse lapse)
   {
      ArgumentNullException.ThrowIfNull(lapse);
      // A current licence is refused here, so every lapse held by a cause has a standing that
      // stops selling.
      return lapse.Standing is LicenceStanding.Selling
         ? throw new ArgumentException("A licence that sells is no reason to stop.", nameof(lapse))
         : new ViewerCause(null, lapse);
   }

   /// <summary>Set when this register is not in use at the shop.</summary>
   public RegisterRemoval? Removal { get; }

   /// <summary>Set when this register has no licence from GALBERIX's site.</summary>
   public LicenceLapse? Lapse { get; }

   /// <summary>
   /// The one of the three that this is, named once so everything that acts on the cause acts on the same one.
   /// </summary>
   public ViewerReason Reason => Removal is not null ? ViewerReason.Removed
      : Behind is not null ? ViewerReason.VersionBehind
      : Lapse!.Standing switch
      {
         LicenceStanding.RanOut => ViewerReason.LicenceRanOut,
         LicenceStanding.NoSeat => ViewerReason.NoSeat,
         _ => ViewerReason.NoLicence,
      };

   public bool IsRemoval => Removal is not null;

   public string Where => Removal?.Where ?? (Behind is { } behind ? $"Register {behind.Register.ToString(CultureInfo.InvariantCulture)}" : "GALBERIX's website");

   /// <summary>What happened, said plainly: the one place this wording lives.</summary>
   public string Happened => Reason == ViewerReason.Removed && Removal!.Source == RemovalSource.OwnKey
      ? "has a new key the shop's register list does not name"
      : Removal is not null ? $"was taken out of use ({Removal.Where})"
      : Reason switch
      {
         ViewerReason.LicenceRanOut => "stopped selling: its licence ran out",
         ViewerReason.NoSeat => "stopped selling: the shop's account pays for fewer registers than it is using",
         ViewerReason.VersionBehind => $"stopped selling: Register {Behind!.Register.ToString(CultureInfo.InvariantCulture)} runs a newer version ({Behind.Theirs})",
         _ => "stopped selling: it isn't licensed on GALBERIX's site",
      };

   /// <summary>
   /// The same precedence as Reason applies: removal, then version behind, then lapse.
   /// </summary>
   public string Describe(TimeZoneInfo? zone = null) => Removal?.Describe(zone) ?? Behind?.Describe() ?? Lapse!.Describe(zone);

   public override string ToString() => Removal?.ToString() ?? (Behind is { } behind ? $"version: {behind.Ours} behind {behind.Theirs}" : $"licence: {Lapse!.Standing}");
}

/// <summary>
/// What the viewer does and does not send to GALBERIX's site, once it has found out why it must stop.
/// </summary>
public static class ViewerSiteCalls
{
   /// <summary>What the status window says when the site has told this register it can't sell.</summary>
   public const string LicenceStopped = "this register can't sell, so only its check-in, activation or update check goes to GALBERIX's site until it sells again";

   /// <summary>What the status window says when this register has been taken out of use.</summary>
   public const string RemovedFromShop = "this register was taken out of use, and a register out of use makes no calls to GALBERIX's site";

   /// <summary>
   /// Whether <paramref name="pathWithQuery"/> may be called given <paramref name="cause"/> (null says it isn't barred), and if it is not,
   /// what the status window says.
   /// </summary>
   /// <remarks>
   /// Only the check-in, activation and update-check calls go through while the register can't sell.
   /// </remarks>
   public static string? Held(ViewerCause? cause, string pathWithQuery)
   {
      ArgumentNullException.ThrowIfNull(pathWithQuery);
      // A null cause means nothing is barred, so every call goes through.
      if (cause == null) return null;
      // Removal is checked first and holds every call, the check-in and update check included, so
      // a removed register makes no site calls at all.
      if (cause.IsRemoval) return RemovedFromShop;
      var path = pathWithQuery.Split('?', 2)[0];
      // A query string is cut off before matching, so "/api/v1/updates/check?x=1" passes like the
      // bare path. Only "/api/v1/activation/{one segment}" passes besides the three exact paths:
      // "/api/v1/activation/abc" goes through, but "/api/v1/activation/abc/x" and
      // "/api/v1/activation/" are held.
      return path == "/api/v1/licence/check-in" || path == "/api/v1/activation/start" || path == "/api/v1/updates/check"
         || (path.StartsWith("/api/v1/activation/", StringComparison.Ordinal) && path.Length > "/api/v1/activation/".Length && !path["/api/v1/activation/".Length..].Contains('/', StringComparison.Ordinal))
            ? null : LicenceStopped;
   }
}

/// <summary>A site call withheld because this register may not make it.</summary>
public sealed class SiteCallHeldException : HttpRequestException
{
   public SiteCallHeldException() { }
   public SiteCallHeldException(string message) : base(message) { }
   public SiteCallHeldException(string message, Exception inner) : base(message, inner) { }
}
