/*
 * LicenceLapse holds why a register may not sell and turns that into a sentence for the shop
 * owner. Describe branches on Standing: an ended licence (with its own trial wording), too few
 * paid registers, and every other standing, where Activated, Problem and KeyOnSite pick the
 * reason. CheckInMayFix then chooses whether the ending promises recovery at the next check-in or
 * tells the owner to add the register. Timestamps are shown in the given zone with
 * invariant-culture month names.
 */
using System.Globalization;
using JalmeTia.Core.Sync;

namespace JalmeTia.Core.Site;

/// <summary>
/// What this register is missing, as the person who bought it would say it.
/// </summary>
public sealed record LicenceLapse(
   LicenceStanding Standing,
   LicenceProblem Problem,
   DateTimeOffset? RanOutAt,
   DateTimeOffset? LastCheckIn,
   DateTimeOffset? SeatsIssued,
   string? SeatsFrom,
   bool Activated)
{
   /// <summary>
   /// Read only when Activated is true: with a NoLicence standing it makes CheckInMayFix true, and
   /// with a Missing problem it selects the wording about the activation window having passed.
   /// </summary>
   public bool KeyOnSite { get; init; }

   /// <summary>
   /// Changes only the RanOut wording, which then points the owner to paying rather than to a
   /// check-in.
   /// </summary>
   public bool Trial { get; init; }

   /// <summary>
   /// True when checking in with GALBERIX's site can change this: the standing that a check-in lands.
   /// </summary>
   public bool CheckInMayFix => Standing is LicenceStanding.RanOut or LicenceStanding.NoSeat
      || Standing == LicenceStanding.NoLicence && Activated && KeyOnSite;

   /// <summary>Why this register may not sell, said plainly.</summary>
   public string Describe(TimeZoneInfo? zone = null)
   {
      // A null zone falls back to the machine's local zone.
      zone ??= TimeZoneInfo.Local;
      switch (Standing)
      {
         case LicenceStanding.RanOut:
            if (Trial)
            {
               // With no RanOutAt the sentence simply ends after "ended", with no date.
               var trialEnded = RanOutAt is { } trialEnd ? " on " + When(trialEnd, zone) : string.Empty;
               return $"This shop's free trial ended{trialEnded}. This register can look things up and print reports, but it can't sell until "
                  + $"the shop pays for it: the owner pays for registers at {SiteHost} (Registers), and it sells again at its next check-in.";
            }
            var ranOut = RanOutAt is { } ranOutAt ? " on " + When(ranOutAt, zone) : string.Empty;
            // The last check-in is shown as a date only, while the run-out moment carries a time
            // too.
            var lastCheckIn = LastCheckIn is { } lastAt ? " - it last checked in with GALBERIX on " + Day(lastAt, zone) : string.Empty;
            return "This register's licence ran out" + ranOut + lastCheckIn
               + ". It can look things up and print reports, but it can't sell until it checks in again. It tries by itself whenever it can reach GALBERIX's site.";
         case LicenceStanding.NoSeat:
            // SeatsFrom is added only when it is non-empty, and without SeatsIssued the whole
            // parenthesis is dropped even if SeatsFrom is set.
            var asOf = SeatsIssued is { } issued
               ? " (as of " + Day(issued, zone) + (string.IsNullOrEmpty(SeatsFrom) ? string.Empty : ", from " + SeatsFrom) + ")"
               : string.Empty;
            return $"This shop's account pays for fewer registers than it is using{asOf}. It can look things up and print reports, but it can't sell. The owner can add one "
               + $"at {SiteHost} (Registers), then press F5 here.";
         default:
            // An unactivated register gets the activation reason whatever Problem says; in the
            // fallback, a null or empty explanation gives the generic phrase.
            var why = !Activated ? "it was never activated on GALBERIX's site" : Problem switch
            {
               LicenceProblem.Missing => KeyOnSite
                  ? "it hasn't checked in with GALBERIX's site since licensing began, and the time registers activated before then had to do so has passed"
                  : "it has no licence from GALBERIX's site yet",
               LicenceProblem.OtherRegister => "it has a new key since its licence was issued (restored onto this computer, or its key was remade)",
               LicenceProblem.OtherCustomer => "its licence is for another shop",
               LicenceProblem.RetiredKey => "its licence was signed by a key GALBERIX has since retired",
               _ => LicenceCheck.Explain(Problem) is { Length: > 0 } explained ? "it holds " + explained : "it has no licence GALBERIX's site signed",
            };
            // For NoLicence this promises recovery only when the register is activated and
            // KeyOnSite is set.
            return CheckInMayFix
               ? $"This register isn't licensed on GALBERIX's site: {why}. It can look things up and print reports, but it can't sell. It sells again once it checks in with GALBERIX's site, which it tries by itself whenever it can reach it."
               : $"This register isn't licensed on GALBERIX's site: {why}. It can look things up and print reports, but it can't sell. To sell here, it must be set up on GALBERIX's site: the owner adds it there.";
      }
   }

   private static string SiteHost => "shop-accounts.example";

   /// <summary>
   /// Converts first, so the date is the day in the given zone, not in the offset the value
   /// carries.
   /// </summary>
   private static string Day(DateTimeOffset at, TimeZoneInfo zone)
      => TimeZoneInfo.ConvertTime(at, zone).ToString("d MMM yyyy", CultureInfo.InvariantCulture);

   private static string When(DateTimeOffset at, TimeZoneInfo zone)
   {
      var local = TimeZoneInfo.ConvertTime(at, zone);
      // The date uses the same format as Day, with the time of day added after " at ".
      return local.ToString("d MMM yyyy", CultureInfo.InvariantCulture) + " at " + ShopCoverage.Time(local);
   }
}
