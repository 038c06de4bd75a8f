using System.Globalization;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;

namespace JalmeTia.Data;

/// <summary>
/// The registers page's desk: the shop's list of registers, letting a new computer in by the code
/// its screen shows while a pairing window is open, and renaming a register. A change it makes is
/// handed on as a <see cref="RegisterEvent"/> for the site.
/// </summary>
/// <param name="thisRegister">This register's number, read when asked.</param>
/// <param name="report">Takes each change made here, for the site; null where nothing is told.</param>
/// <param name="proof">The subject's own proof for a change, where the store asks for one.</param>
public sealed class RegisterDesk(
    IRegisterListRepository registers,
    IPairingLink pairing,
    Func<int> thisRegister,
    Func<DateTimeOffset> now,
    Action<RegisterEvent>? report = null,
    IRegisterChangeSigner? proof = null)
{
    /// <summary>The shop's list of registers as it stands now.</summary>
    public RegisterList List => registers.Current();

    /// <summary>The change last made here, or null before any.</summary>
    public RegisterEvent? LastEvent { get; private set; }

    /// <summary>Opens a pairing window, from now.</summary>
    public PairingWindow OpenWindow() => new(now());

    /// <summary>Looks among the computers asking to be let in for the one showing <paramref name="typed"/>.</summary>
    public PairingAttempt Find(PairingWindow window, string typed)
    {
        ArgumentNullException.ThrowIfNull(window);
        return window.Try(typed, pairing.Answering(), now());
    }

    /// <summary>Whether the licence a found computer showed was refused.</summary>
    public bool CandidateRefused(AdmissionRequest found) => pairing.CandidateLicence(found) is { Accepted: false };

    /// <summary>What the licence a found computer showed made of it; empty where it was not judged here.</summary>
    public string CandidateLicenceText(AdmissionRequest found) => pairing.CandidateLicence(found) switch
    {
        null => string.Empty,
        { Accepted: false } refused => "Its licence is refused: " + refused.Why + ".",
        { Licence: { } licence } => "Licensed on GALBERIX's site until "
            + licence.ValidUntilAt.ToString("d MMM yyyy", CultureInfo.InvariantCulture) + ".",
        _ => "It has no licence yet: it was activated before licensing began, and is let in until it gets one.",
    };

    /// <summary>The registers a new computer may replace: every one in use but this one.</summary>
    public IReadOnlyList<RegisterRecord> Replaceable()
    {
        var me = thisRegister();
        return [.. List.InUse.Where(r => r.Station != me)];
    }

    /// <summary>The registers added here whose computer has not connected yet.</summary>
    public IReadOnlyList<UncollectedAdmission> Uncollected() => pairing.Uncollected();

    /// <summary>Renames a register, keeping its number, and says what was done.</summary>
    public string Rename(int station, string name, Operator? by)
    {
        var was = List.Label(station);
        var renamed = registers.Rename(station, name, proof);
        // A register with no key has no event to name it by.
        if (renamed.Keys.Count > 0)
        {
            LastEvent = RegisterEvent.Renamed(renamed, thisRegister(), by?.Name ?? "an admin", now());
            report?.Invoke(LastEvent);
        }
        return was + " is now " + renamed.Label + ".";
    }

    /// <summary>Lets in the computer that asked, by the code typed, answers it, and says what was done.</summary>
    public string LetIn(AdmissionRequest request, string typedCode, Operator by)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(by);
        var admission = registers.Admit(request, typedCode, by.Name, now(), proof);
        LastEvent = RegisterEvent.Admitted(admission.Admitted, admission.Retired, thisRegister(), by.Name, now());
        report?.Invoke(LastEvent);
        pairing.Reply(request, admission, by);
        return admission.Describe(admission.Number);
    }

    /// <summary>Takes a register out of use for good, with the reason given, and says what was done.</summary>
    public string Retire(int station, string reason, Operator by)
    {
        ArgumentNullException.ThrowIfNull(by);
        var retired = registers.Retire(station, reason, by.Name, now(), proof);
        LastEvent = RegisterEvent.Retired(retired, thisRegister(), by.Name, now());
        report?.Invoke(LastEvent);
        return retired.Label + " is out of use: its number is never given out again.";
    }

    /// <summary>How a computer gets in as <paramref name="replaced"/>'s replacement, when that register
    /// cannot let it in itself.</summary>
    /// <param name="site">Whether adding it on GALBERIX's site is a way in too.</param>
    public static string ReplacementWaysIn(string replaced, bool site) =>
        "Let it in from another register of the shop (Settings, Registers, Alt-L), choosing that it replaces " + replaced
        + (site ? ", or add it on GALBERIX's site, replacing " + replaced : string.Empty) + ".";

    /// <summary>The same, once <paramref name="replaced"/> is already out of use on GALBERIX's site.</summary>
    public static string ReplacementWaysInGoneOnSite(string replaced) =>
        replaced + " is out of use on GALBERIX's site, so it cannot let this computer in. "
        + "Let it in from another register of the shop (Settings, Registers, Alt-L), or add it on GALBERIX's site as a new register.";
}
