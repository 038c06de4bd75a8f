using JalmeTia.Core.Site;
using JalmeTia.Core.Sync;
using JalmeTia.Data;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Settings;
using JalmeTia.ViewModels.Sync;

namespace JalmeTia.ViewModels.Licensing;

/// <summary>
/// The licence, said the way the shop's people will read it - the dialog, the tray and the daily warning.
///
/// One sentence, one voice: a change to what a warning means lands in one place.
/// </summary>
public static class LicenceWords
{
    /// <summary>The dialog's headline, when it's a warning.</summary>
    public const string WarningTitle = "This register needs to check in with Tallyco";

    /// <summary>The same, on a licence that's a free trial.</summary>
    public const string TrialWarningTitle = "This shop's free trial is ending";

    /// <summary>
    /// <see cref="WarningTitle"/> or <see cref="TrialWarningTitle"/>, by what the licence on the register is.
    /// </summary>
    public static string Title(LicenceDesk desk)
    {
        ArgumentNullException.ThrowIfNull(desk);
        return desk.Licence?.Trial == true ? TrialWarningTitle : WarningTitle;
    }

    /// <summary>
    /// The tray's licence line while there is a warning: when selling stops, by the shop's clock.
    /// Red only inside <see cref="RedWithin"/>.
    /// </summary>
    public static (string Text, StatusTone Tone)? StatusBar(
        (TimeSpan Left, DateTimeOffset At)? warning, DateTimeOffset now, TimeZoneInfo? zone = null,
        bool trial = false)
    {
        if (warning is not { } w) return null;
        zone ??= TimeZoneInfo.Local;
        var when = TimeZoneInfo.ConvertTime(w.At, zone);
        // Counts calendar days in the shop's zone rather than elapsed hours. A shutdown at 01:00
        // the next day therefore reads "tomorrow", even when it is only a few hours away.
        var days = (when.Date - TimeZoneInfo.ConvertTime(now, zone).Date).Days;
        // Zero days, or a negative count once the time has passed, reads "today at" followed by
        // the time.
        var span = days > 1 ? $"in {days} days" : days == 1 ? "tomorrow" : "today at " + ShopCoverage.Time(when);
        return (
            (trial ? "Free trial ends" : "Must check in with Tallyco") + ": stops selling " + span,
            w.Left <= RedWithin ? StatusTone.Problem : StatusTone.Caution);
    }

    /// <summary>The daily warning's text: when the register stops selling and what to do about it.</summary>
    public static string DailyMessage(LicenceDesk desk, TimeZoneInfo? zone = null)
    {
        ArgumentNullException.ThrowIfNull(desk);
        // Returns null when there is no warning, even though the return type says otherwise.
        // Callers must check for a warning before using the text.
        if (desk.Warning is not { } w) return null!;
        zone ??= TimeZoneInfo.Local;

        if (desk.Licence is { Trial: true })
        {
            return $"This shop's free trial of Tallyco Register ends on {When(w.At, zone)}. After that this register "
                + "stops selling and only shows what it already has, until the shop pays for it. The owner "
                + "pays for registers at tallyco.example (Registers); the register picks that "
                + "up by itself at its next check-in. A register already paid for carries on by itself: "
                + "it checks in as the trial ends.";
        }

        // IssuedAt is used as the last time the register checked in successfully.
        var lastVerified = desk.Licence is { } licence
            ? "This register hasn't been able to check in with Tallyco's site since " + Day(licence.IssuedAt, zone) + "."
            : "This register hasn't been able to check in with Tallyco's site yet.";
        var contactSite = "Make sure this computer is connected to the internet. If it is, call Tallyco.";

        // The site's own reason is said in full, never dressed as the register's own trouble.
        var checkIn = desk.CheckIn;
        string? reason = null;
        // Only the first matching reason is given, in this order: site doesn't recognise the
        // register, clock is out, then blocked by the firewall.
        if (checkIn?.LastKind == LicenceCheckInKind.UnknownKey)
            reason = "Tallyco's site doesn't recognise this register: call Tallyco.";
        else if (checkIn?.LastKind == LicenceCheckInKind.ClockSkew)
            reason = checkIn.ClockOff is { } off
                ? "Tallyco's site says this computer's clock is " + Span(off) + " out: set the date and time."
                : "Tallyco's site says this computer's clock is out: set the date and time.";
        else if (checkIn?.Failure == SiteFailureKind.Firewall)
            reason = "Tallyco's site's firewall is blocking this computer: call Tallyco.";
        return $"{lastVerified} It does this by itself over the internet. "
            + $"If it can't by {When(w.At, zone)}, it will stop selling and only show what it already has - "
            + $"until it checks in again. {contactSite}{(reason is null ? string.Empty : " " + reason)}";
    }

    /// <summary>The line under the computer's own date and time, when it runs behind what the register has seen.</summary>
    public static string ClockBehind(LicenceDesk desk, DateTimeOffset wall, TimeZoneInfo? zone = null)
    {
        ArgumentNullException.ThrowIfNull(desk);
        // Nothing to say until the desk holds a licence and knows how far behind the clock is.
        var behind = desk.Held ? desk.ClockBehind : null;
        if (behind is not { } off) return string.Empty;
        zone ??= TimeZoneInfo.Local;
        // wall + off is the time the register has already seen, found by adding the amount the
        // clock runs behind.
        return $"This computer's clock is behind (it says {Short(wall, zone)}; this register has seen {Short(wall + off, zone)}). Set the date and time.";
    }

    /// <summary>A licence status line; a leading "Licence: " and trailing full stops are left out of its short form.</summary>
    private static StatusLine Line(string text, bool warning = false)
        => new(text, warning, StatusKind.Licence, text.StartsWith("Licence: ", StringComparison.Ordinal)
            ? text["Licence: ".Length..].TrimEnd('.')
            : text);

    /// <summary>The Station section's licence line: the About line, marked while the register is held or warned.</summary>
    public static StatusLine SettingsLine(StandingDesk standing)
    {
        ArgumentNullException.ThrowIfNull(standing);
        return standing.Licence.Held
            ? Line("Licence: " + AboutWords.Licence(standing, false), standing.Current is not null || standing.Licence.Warning is not null)
            : Line("Licence: not needed on this register.");
    }

    /// <summary>The register can sell, and the day by which it must reach the site.</summary>
    public static string CanSellUntil(string day)
        => "This register can sell. It needs to reach Tallyco's site once before " + day + ".";

    /// <summary>A date, in the zone the shop's clocks use (the UTC stamp is not what a clerk reads).</summary>
    private static string Day(DateTimeOffset at, TimeZoneInfo zone)
        => TimeZoneInfo.ConvertTime(at, zone).ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);

    private static string Short(DateTimeOffset at, TimeZoneInfo zone)
        => TimeZoneInfo.ConvertTime(at, zone).ToString("d MMM", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A date and the time, in the shop's own zone.</summary>
    private static string When(DateTimeOffset at, TimeZoneInfo zone)
    {
        var local = TimeZoneInfo.ConvertTime(at, zone);
        return $"{local.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)} at {ShopCoverage.Time(local)}";
    }

    /// <summary>Two of the clock's units at most, largest first: "2 hours 3 minutes", "3 days 4 hours", "5 minutes". At least a minute, even when off by seconds.</summary>
    private static string Span(TimeSpan off)
    {
        static string Part(int n, string unit) => n == 1 ? $"1 {unit}" : $"{n} {unit}s";
        // Duration makes the value positive, so a clock that runs behind and one that runs ahead
        // are described with the same words.
        off = off.Duration(); // behind or ahead alike
        return off.TotalDays >= 1
            ? Part((int)off.TotalDays, "day") + (off.Hours > 0 ? $" {Part(off.Hours, "hour")}" : string.Empty)
            : off.TotalHours >= 1
                ? Part((int)off.TotalHours, "hour") + (off.Minutes > 0 ? $" {Part(off.Minutes, "minute")}" : string.Empty)
                : Part(Math.Max(1, (int)Math.Round(off.TotalMinutes)), "minute");
    }

    /// <summary>Inside this, the tray's licence line is red.</summary>
    public static readonly TimeSpan RedWithin = TimeSpan.FromDays(3);
}
