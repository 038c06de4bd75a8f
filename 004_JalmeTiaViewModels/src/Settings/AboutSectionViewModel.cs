/*
 * Builds the text of the Settings About section and the actions on its rail. AboutWords turns the
 * version, the licence standing, the key's place and the update desk's last check into sentences.
 * AboutSectionViewModel reads the register's services and clock on every property read and passes
 * them to those functions, so its texts are never cached. Both the update desk's Changed event and
 * the helper's Ready change raise change notices for the update lines, and ReleaseLeases must
 * unhook the event and dispose the helper. Details joins the same properties into the text Alt-C
 * copies, and OpenSourceNoticesViewModel shows the notices file, or a component list when its text
 * is empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Site;
using JalmeTia.Core.Sync;
using JalmeTia.Data;
using JalmeTia.Data.Update;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Licensing;
using JalmeTia.ViewModels.Updates;

namespace JalmeTia.ViewModels.Settings;

/// <summary>
/// About's wording, kept apart from the screen's wiring.
/// </summary>
public static class AboutWords
{
    /// <summary>The year this family of programs began.</summary>
    public const int FirstYear = 2026;

    /// <summary>How a processor's width is said; the name itself for a width this does not know.</summary>
    public static string Bits(Architecture architecture) => architecture switch
    {
        Architecture.X64 => "64-bit (x64)",
        Architecture.Arm64 => "64-bit (Arm)",
        Architecture.X86 => "32-bit",
        Architecture.Arm => "32-bit (Arm)",
        _ => architecture.ToString(),
    };

    /// <summary>
    /// Windows versions by number.
    /// </summary>
    public static string WindowsName(Version version)
    {
        ArgumentNullException.ThrowIfNull(version);
        // The build is formatted invariantly, so the culture cannot change the digits a support
        // message carries.
        var build = version.Build.ToString(CultureInfo.InvariantCulture);

        // Patterns are tried in order, so the Windows 11 case must stay above the plain 10.0 case.
        // For example, 10.0.22631 gives "Windows 11 (build 22631)" and 10.0.19045 gives "Windows
        // 10 (build 19045)". Anything unlisted falls through to its own numbers, so 6.1.7601 gives
        // "Windows 6.1 (build 7601)".
        return version switch
        {
            { Major: 10, Minor: 0 } when version.Build >= 22000 => "Windows 11 (build " + build + ")",
            { Major: 10, Minor: 0 } => "Windows 10 (build " + build + ")",
            { Major: 6, Minor: 3 } => "Windows 8.1 (build " + build + ")",
            _ => $"Windows {version.Major}.{version.Minor} (build {build})",
        };
    }

    /// <summary>
    /// What a build is.
    /// </summary>
    public static string Release(ProgramVersion version, bool developerBuild)
    {
        ArgumentNullException.ThrowIfNull(version);
        // Everything after the first hyphen is the pre-release label, so a number ending "-rc.1"
        // reads "Pre-release (rc.1)". A number with no hyphen is a Release.
        var suffix = version.Number.IndexOf('-', StringComparison.Ordinal);
        var built = suffix < 0 ? "Release" : "Pre-release (" + version.Number[(suffix + 1)..] + ") - a test build, not a release for shops";

        // A developer build is reported as such, whatever its number carries.
        return developerBuild ? "Development build (Debug), not the installer's" : built;
    }

    /// <summary>
    /// The copyright line, its year carried forward.
    /// </summary>
    public static string Copyright(int year) =>
        $"Copyright © {(year > FirstYear
            ? $"{FirstYear}-{year.ToString(CultureInfo.InvariantCulture)}"
            : FirstYear.ToString(CultureInfo.InvariantCulture))} {AboutSectionViewModel.Publisher}. All rights reserved.";

    /// <summary>
    /// The licence line.
    /// </summary>
    /// <remarks>
    /// Viewer-only first. A database that was never activated needs no licence, and says so. A free
    /// trial counts its days down; a paid licence and a migrated one state the date only.
    /// </remarks>
    public static string Licence(StandingDesk standing, bool sampleMode, TimeZoneInfo zone = null)
    {
        ArgumentNullException.ThrowIfNull(standing);
        // The zone defaults to the machine's own, and both the shown dates and the day count
        // follow whichever zone is used.
        zone ??= TimeZoneInfo.Local;
        var held = standing.Licence;

        // Any current cause makes the register viewer-only and is reported before the licence
        // itself is looked at.
        if (standing.Current is { } cause)
        {
            return "Viewer only: this register " + cause.Happened + ". It looks things up and prints, and sells nothing.";
        }

        // Nothing is held, so the wording depends only on whether sample mode is on.
        if (!held.Held)
        {
            return sampleMode
                ? "Not needed: this is sample mode, and nothing in it is kept."
                : "Not needed: a development database that was never activated.";
        }

        // The licence is described only when the holding also allows selling; otherwise control
        // falls through to the migration case below.
        if (held.Licence is { } paid && held.Own.MaySell)
        {
            // The end is converted to the zone before it is formatted, so the date shown is that
            // zone's calendar day.
            var until = TimeZoneInfo.ConvertTime(paid.ValidUntilAt, zone);
            var untilText = until.ToString("d MMM yyyy", CultureInfo.InvariantCulture);

            if (paid.Trial)
            {
                // Counts whole calendar days between the local dates of the effective now and the
                // end, ignoring the time of day, and floors the result at zero. An end tomorrow at
                // any hour gives 1, "1 day left"; an end already past gives 0, "ends today".
                var days = Math.Max(0, (int)(until.Date - TimeZoneInfo.ConvertTime(held.EffectiveNow, zone).Date).TotalDays);
                var left = days switch
                {
                    0 => "ends today",
                    1 => "1 day left",
                    _ => string.Create(CultureInfo.InvariantCulture, $"{days} days left"),
                };

                return $"Free trial: {left} (until {untilText}).";
            }

            return "Paid up until " + untilText + ".";
        }

        // With no selling licence, a migration end date, if there is one, is worded by
        // LicenceWords.CanSellUntil in the same date format. With neither, the line reads "No
        // licence."
        return held.MigrationEnds is { } ends
            ? LicenceWords.CanSellUntil(TimeZoneInfo.ConvertTime(ends, zone).ToString("d MMM yyyy", CultureInfo.InvariantCulture))
            : "No licence.";
    }

    /// <summary>Where the register's key is: sealed in this computer's security chip, or on disk.</summary>
    public static string RegisterKey(bool inSecurityChip) =>
        inSecurityChip ? "in this computer's security chip" : "on disk (this computer has no security chip in use)";

    /// <summary>
    /// About's line for the register's key: its place, with the line's own label.
    /// </summary>
    public static string RegisterKeyLine(bool inSecurityChip) =>
        "Register key: " + RegisterKey(inSecurityChip);

    /// <summary>
    /// What the last check told this register.
    /// </summary>
    public static string LastCheck(IUpdateDesk updates, bool automatic, bool sampleMode, DateTimeOffset now)
    {
        // With no update desk, or with automatic updates off, the reason depends on sample mode
        // alone: every non-sample case is described as a development build.
        if (updates is null || !automatic)
        {
            return sampleMode
                ? "Never - sample mode does not update."
                : "Never - a development build does not update itself.";
        }

        // A recorded check is worded relative to now by ShopCoverage.When. With no recorded check,
        // the waiting text is shown.
        return updates.LastCheck is { } check
            ? ShopCoverage.When(check.At, now)
            : "Not yet since the program started - it checks a minute after it opens, then every few hours.";
    }

    /// <summary>
    /// The result of the last check, plainly.
    /// </summary>
    public static string Latest(IUpdateDesk updates, bool automatic)
    {
        if (updates is null || !automatic)
        {
            // Empty means there is nothing to show, and Details leaves the line out.
            return string.Empty;
        }

        // A downloaded update takes precedence over whatever the last check said.
        if (updates.State.PendingVersion is { } waiting)
        {
            return waiting + " is downloaded and checked: Alt-I installs it now, or it is offered on the sale screen at the next quiet moment.";
        }

        // A reached check whose message starts with "up to date" becomes the fixed latest-version
        // sentence. Any other message gets its first letter capitalised and a full stop added. A
        // reached check with a missing or empty message gives nothing, and an unreached one says
        // the site could not be reached.
        return updates.LastCheck is { } check
            ? (check.Reached
                ? check.Message is { Length: > 0 } message
                    ? (message.StartsWith("up to date", StringComparison.Ordinal)
                        ? "This is the latest version."
                        : char.ToUpperInvariant(message[0]) + message[1..] + ".")
                    : string.Empty
                : "Brightlane's site could not be reached at the last check; it tries again by itself.")
            : string.Empty;
    }
}

/// <summary>
/// Settings' About section: the version exactly (Alt-C copies the details to send with a fault),
/// the register's shop and how to reach support.
/// </summary>
public sealed partial class AboutSectionViewModel : SettingsSectionViewModel, ISectionKeys
{
    /// <summary>
    /// Fixed at construction. The update lines and the check action need this to be true and an
    /// update desk to be present.
    /// </summary>
    private readonly bool _automatic;
    private readonly RegisterServices _s;
    /// <summary>
    /// Supplies the .NET and Windows strings and the runtime version; AboutRuntime.Current is used
    /// when none is passed in.
    /// </summary>
    private readonly AboutRuntime _runtime;
    /// <summary>
    /// Holds the install command and whether an update is ready.
    /// </summary>
    private readonly UpdateAtHand _update;

    public AboutSectionViewModel(RegisterServices services, bool automaticUpdates, AboutRuntime runtime = null, Func<bool> counterIdle = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        _s = services;
        _automatic = automaticUpdates;
        _runtime = runtime ?? AboutRuntime.Current;

        // The check can run only while CanCheck holds and no check from this page is under way.
        // Checking notifies the command, so the key greys while a check runs.
        CheckNowCommand = new AsyncRelayCommand(CheckNowAsync, () => CanCheck && !Checking);

        // The helper is given no update desk when automatic updates are off.
        _update = new UpdateAtHand(_automatic ? _s.Updates : null, _s.Dialogs, static () => string.Empty)
        {
            CounterIdle = counterIdle,
        };
        // When the helper raises Ready, the update lines and UpdateReady are announced again.
        _update.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "Ready")
                {
                    Refresh();
                }
            };

        // Each gesture must appear exactly once, because the key properties below look gestures up
        // with Single, which throws on a missing or repeated gesture.
        Keys =
        [
            new RailAction(
                "Alt+W",
                "Website",
                new RelayCommand(() => Open(SitePages.Home, "Brightlane's site")))
            {
                Help = "Opens Brightlane-Mall-Manager's website, brightlane-mall.example, in the computer's web browser.",
            },
            new RailAction(
                "Alt+T",
                "Terms of Service",
                new RelayCommand(() => Open(SitePages.Terms, "the Terms of Service")))
            {
                Help = "Opens the Terms of Service the shop's owner accepted, on Brightlane's site, in the web browser.",
            },
            new RailAction(
                "Alt+P",
                "Privacy Policy",
                new RelayCommand(() => Open(SitePages.PrivacyPolicy, "the Privacy Policy")))
            {
                Help = "Opens the Privacy Policy, on Brightlane's site, in the web browser: what Brightlane keeps, and why.",
            },
            new RailAction(
                "Alt+D",
                "Downloads",
                new RelayCommand(() => Open(SitePages.Downloads, "the downloads")))
            {
                Help = "Opens the downloads page on Brightlane's site in the web browser: the latest version and its installer.",
            },
            new RailAction(
                "Alt+N",
                "Check for updates now",
                CheckNowCommand)
            {
                Help = "Asks Brightlane's site for a newer version now, rather than at the next check by itself. A newer one is downloaded and checked here; then Alt-I installs it, or it is offered on the sale screen at the next quiet moment.",
            },
            new RailAction(
                "Alt+I",
                "Install the update",
                _update.UpdateNowCommand,
                RailTone.Primary)
            {
                Help = "Installs the newer version downloaded and checked here (greyed while there is none, and while a sale is on the register's screen - finish or clear it first): the program closes - Settings too, without saving - installs it and opens again by itself in a minute or two. Sales and everything else are kept.",
            },
            new RailAction(
                "Alt+C",
                "Copy details",
                new RelayCommand(CopyDetails),
                RailTone.Primary)
            {
                Help = "Copies the version, the shop and register, the licence, where the register's key is, the updates, .NET and Windows, to paste into a message to Brightlane. No PIN, password, key or person's name is in it.",
            },
            new RailAction(
                "Alt+O",
                "Open-source notices",
                new AsyncRelayCommand(ShowNoticesAsync))
            {
                Help = "Shows every open-source component in the program, its licence and its notices, in full.",
            },
        ];

        // Subscribes whenever a desk exists, even with automatic updates off. ReleaseLeases
        // removes the handler; otherwise the desk's event keeps this section reachable.
        if (_s.Updates is { } updates)
        {
            updates.Changed += OnUpdatesChanged;
        }

        // Not awaited: the first read of whether an update is ready runs on its own. When the
        // helper reports Ready, the handler above refreshes the lines.
        _ = _update.RefreshAsync();
    }

    public override bool OnCards => true;
    public override string Title => "About";
    public override string SearchTerms => "version program developer options open source";
    public override bool NeedsAdminPin => false;
    /// <summary>
    /// Nothing on this page is edited, so there is never a validation error and Apply does nothing.
    /// </summary>
    public override string Validate() => null;
    public override void Apply()
    {
    }

    public override bool SavesNothing => true;

    /// <summary>
    /// Set by the creator when developer options exist; HasDeveloper is true only then.
    /// </summary>
    public DeveloperOptionsChoice Developer { get; init; }
    public bool HasDeveloper => Developer is not null;

    public IReadOnlyList<RailAction> Keys { get; }
    /// <summary>
    /// Searches the list on every read, so these gesture strings must match the constructor's
    /// exactly.
    /// </summary>
    private RailAction Key(string gesture) => Keys.Single(k => k.Gesture == gesture);
    public RailAction WebsiteKey => Key("Alt+W");
    public RailAction TermsKey => Key("Alt+T");
    public RailAction PrivacyKey => Key("Alt+P");
    public RailAction DownloadsKey => Key("Alt+D");
    public RailAction CheckNowKey => Key("Alt+N");

    /// <summary>
    /// Whether a downloaded and checked update is ready to install now.
    /// </summary>
    public bool UpdateReady => _update.IsReady;

    /// <summary>
    /// Learns again whether an update is ready.
    /// </summary>
    public Task RefreshUpdateAsync() => _update.RefreshAsync();
    public RailAction InstallKey => Key("Alt+I");
    public RailAction CopyKey => Key("Alt+C");
    public RailAction NoticesKey => Key("Alt+O");

    public static string ProductName => "Brightlane-Mall-Manager";

    /// <summary>The program's name as a screen reader is given it.</summary>
    public static string SpokenName => "Brightlane-Mall Manager";

    public static string Tagline => "Multi-vendor point of sale";

    /// <summary>The program's version exactly.</summary>
    public static string Version => ProgramVersion.Current.Text;

    /// <summary>What this build is.</summary>
    public static string Release => AboutWords.Release(ProgramVersion.Current, BuildFlavour.DeveloperSwitches);

    /// <summary>Who the program is published by.</summary>
    public static string Publisher => "Brightlane Software LLC";

    /// <summary>The copyright line, its year carried forward.</summary>
    public string Copyright => AboutWords.Copyright(_s.Clock.Now.Year);

    /// <summary>The website, said the way the program's other screens say it.</summary>
    public static string Website => "brightlane-mall.example";

    /// <summary>
    /// Read from the settings each time; no change notice is raised for it.
    /// </summary>
    public string Shop => _s.Settings.Store.StoreName;

    /// <summary>
    /// The register, by number and, where its station has a name, by that name too.
    /// </summary>
    public string Register
    {
        get
        {
            var station = _s.Settings.Station;
            // The register number is formatted invariantly, and the resulting label is also what
            // the station name is compared against.
            var named = "Register " + station.RegisterNumber.ToString(CultureInfo.InvariantCulture);

            // The station name is added only when it is not blank and is not just the same label
            // again, compared trimmed and ignoring case. Register 3 named " Office" gives
            // "Register 3 - Office"; named "register 3" it gives "Register 3".
            return !string.IsNullOrWhiteSpace(station.StationName)
                && !string.Equals(station.StationName.Trim(), named, StringComparison.OrdinalIgnoreCase)
                    ? named + " - " + station.StationName.Trim()
                    : named;
        }
    }

    /// <summary>
    /// The mode this register runs in; empty in normal use.
    /// </summary>
    public string RunMode
    {
        get
        {
            // Training mode is checked first, so a register with both flags set reports training.
            if (_s.TrainingMode)
            {
                return "Training mode: the shop's people and settings, in memory - nothing here is kept.";
            }

            return _s.SampleMode
                ? "Sample mode: made-up data, in memory - nothing here is kept."
                : string.Empty;
        }
    }

    /// <summary>
    /// The registration's state, in plain words.
    /// </summary>
    public string Licence => AboutWords.Licence(_s.Standing, _s.SampleMode);

    /// <summary>
    /// Where the register's key is: inside this computer's security chip, or on disk.
    /// </summary>
    public bool KeyInSecurityChip => _s.RegisterKey.PlatformKeyName is not null;

    /// <summary>Where the register's key is, plainly.</summary>
    public string RegisterKey => Capital(AboutWords.RegisterKey(KeyInSecurityChip));

    /// <summary>The register key's line, with its label.</summary>
    public string RegisterKeyLine => AboutWords.RegisterKeyLine(KeyInSecurityChip);

    /// <summary>
    /// Capitalises only the first letter, and returns an empty string unchanged instead of indexing
    /// it.
    /// </summary>
    private static string Capital(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>The time of the last update check, in the shop's own wording.</summary>
    public string LastCheck => AboutWords.LastCheck(_s.Updates, _automatic, _s.SampleMode, _s.Clock.Now);

    /// <summary>The result of the last check, plainly.</summary>
    public string Latest => AboutWords.Latest(_s.Updates, _automatic);

    /// <summary>The runtime the program is running on.</summary>
    public string DotNet => _runtime.DotNet;

    public string OperatingSystem => _runtime.OperatingSystem;

    /// <summary>Where support is reached.</summary>
    public static string Support =>
        "F1 on any screen lists its keys and how to do things. Ctrl-I on the sale screen reports a problem or asks Brightlane a question, and sends this register's details with it.";

    /// <summary>Every open-source component in this program, one built line each.</summary>
    public IReadOnlyList<string> Components =>
        [.. ThirdPartyComponents.All.Select(c => c.Line(c == ThirdPartyComponents.Runtime ? _runtime.RuntimeVersion : null))];

    /// <summary>What the last action on this page did, or why it could not.</summary>
    [ObservableProperty]
    public partial string Message { get; private set; } = string.Empty;

    /// <summary>Whether a check asked for here is under way.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckNowCommand))]
    public partial bool Checking { get; private set; }

    /// <summary>Whether this register checks for updates at all.</summary>
    public bool CanCheck => _s.Updates is not null && _automatic;

    /// <summary>
    /// Created in the constructor before Keys, and the Alt+N action reuses this same command.
    /// </summary>
    public IAsyncRelayCommand CheckNowCommand { get; }

    /// <summary>The details Alt-C copies, one per line.</summary>
    public string Details
    {
        get
        {
            // The order of this list is the order of the copied lines. The optional lines land
            // after the update check and before the runtime lines.
            List<string> lines =
            [
                ProductName + " " + Version,
                "Build: " + Release,
                "Shop: " + Shop,
                "Register: " + Register,
                "Licence: " + Licence,
                RegisterKeyLine,
                "Last update check: " + LastCheck,
            ];

            // Latest and RunMode are empty when they have nothing to say, so their lines are left
            // out rather than copied blank.
            if (Latest.Length > 0)
            {
                lines.Add("Latest version: " + Latest);
            }

            if (RunMode.Length > 0)
            {
                lines.Add("Mode: " + RunMode);
            }

            lines.Add(".NET: " + DotNet);
            lines.Add("Windows: " + OperatingSystem);
            // The copy time gives the clock's date in an invariant format plus ShopCoverage's time
            // wording, so a pasted report carries when it was taken.
            lines.Add("Copied: " + _s.Clock.Now.ToString("d MMM yyyy", CultureInfo.InvariantCulture) + ", " + ShopCoverage.Time(_s.Clock.Now));

            return string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>
    /// Opens the page only if SitePages accepts it as its own and the desktop reports success.
    /// Either failure puts the address in the message so it can be typed by hand.
    /// </summary>
    private void Open(Uri page, string what) =>
        Message = SitePages.IsOurs(page) && _s.Desktop.OpenLink(page)
            ? "Opened " + what + " in the web browser."
            : $"Could not open the web browser. The address is {page}.";

    /// <summary>
    /// A false result from Copy is worded as a busy clipboard, and the message asks for another
    /// try.
    /// </summary>
    private void CopyDetails() =>
        Message = _s.Desktop.Copy(Details)
            ? "Copied the details: paste them (Ctrl-V) into a message to Brightlane."
            : "Could not copy: another program is using the clipboard. Press Alt-C again.";

    /// <summary>
    /// The runtime version goes with the file's text so the dialog can build its component list if
    /// the text is empty.
    /// </summary>
    private async Task ShowNoticesAsync() =>
        await _s.Dialogs.ShowAsync(new OpenSourceNoticesViewModel(_s.Desktop.ProgramFile("THIRD-PARTY-NOTICES.txt"), _runtime.RuntimeVersion));

    private async Task CheckNowAsync()
    {
        // Returns without a message when there is no desk or automatic updates are off, the same
        // condition as CanCheck.
        if (_s.Updates is not { } updates || !_automatic)
        {
            return;
        }

        // Setting Checking greys Alt+N until the finally block clears it.
        Checking = true;
        Message = "Asking Brightlane's site...";

        try
        {
            // The check cannot be cancelled from this page.
            var check = await updates.CheckAsync(CancellationToken.None);
            // The helper is refreshed after the check, so its ready state is current when the
            // message below is chosen.
            await _update.RefreshAsync();

            // A pending version wins. Otherwise a reached check reuses Latest's wording, and an
            // unreached one points to the connection. If the check throws, the "Asking" message
            // stays and the finally block still runs.
            Message = check.Pending.PendingVersion is { } ready
                ? ready + " is ready: Alt-I installs it now, or it is offered on the sale screen at the next quiet moment."
                : check.Reached
                    ? "Checked: " + Latest
                    : "Brightlane's site could not be reached. It tries again by itself; check the internet connection.";
        }
        finally
        {
            Checking = false;
            // Refresh runs even when the check fails, so the last-check lines show whatever the
            // desk recorded.
            Refresh();
        }
    }

    private void OnUpdatesChanged(object sender, EventArgs e) => Refresh();

    /// <summary>
    /// Only these three properties are announced again; the other texts are read fresh whenever the
    /// view asks.
    /// </summary>
    private void Refresh()
    {
        OnPropertyChanged(nameof(LastCheck));
        OnPropertyChanged(nameof(Latest));
        OnPropertyChanged(nameof(UpdateReady));
    }

    /// <summary>
    /// Undoes the constructor's subscription and disposes the helper, so after this the section no
    /// longer follows updates.
    /// </summary>
    public override void ReleaseLeases()
    {
        base.ReleaseLeases();

        if (_s.Updates is { } updates)
        {
            updates.Changed -= OnUpdatesChanged;
        }

        _update.Dispose();
    }
}

public sealed class OpenSourceNoticesViewModel : DialogViewModel
{
    public OpenSourceNoticesViewModel(string notices, string runtimeVersion)
    {
        Text = notices is { Length: > 0 } ? notices : "The notices file (THIRD-PARTY-NOTICES.txt) is missing from the program's folder - reinstalling puts it back. The components and their licences:" + Environment.NewLine + Environment.NewLine + string.Join(
                Environment.NewLine,
                ThirdPartyComponents.All.Select(c => c.Line(c == ThirdPartyComponents.Runtime ? runtimeVersion : null) + " (" + c.Copyright + ")"));
    }

    public override string Title => "Open-source notices";

    public static string Lead =>
        "Brightlane-Mall-Manager is built with the open-source components below. Their licences and copyright notices follow in full.";

    public string Text { get; }

    /// <summary>
    /// Both Enter and Esc close the dialog through Accept, with Enter as the primary action.
    /// </summary>
    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new RailAction(
            "Enter",
            "Close",
            new RelayCommand(Accept),
            RailTone.Primary)
        {
            Help = "Closes the notices.",
        },
        new RailAction(
            "Esc",
            "Close",
            new RelayCommand(Accept),
            RailTone.Normal,
            false)
        {
            Help = "Closes the notices.",
        },
    ];
}
