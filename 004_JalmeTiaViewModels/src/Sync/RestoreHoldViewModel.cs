using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Core.Sync;
using JalmeTia.Data;
using JalmeTia.Data.Backup;
using JalmeTia.Data.Site;
using JalmeTia.Data.Sqlite;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Security;
using JalmeTia.ViewModels.Setup;
using JalmeTia.ViewModels.Updates;

namespace JalmeTia.ViewModels.Sync;

/// <summary>
/// This register's data has been restored from a backup, or it is joining the shop as a new computer, and
/// catching up with the others has not finished: it is paused (<see cref="IRegisterRestore.Hold"/>), so
/// there is nothing to sell at. The screen shows why, and retries the catching up on F5. It stays up until
/// the others have been caught up with; then <see cref="Released"/> fires and sales open.
/// </summary>
public sealed partial class RestoreHoldViewModel : ObservableObject
{
    private readonly RegisterServices _s;
    private bool _trying;
    private bool _tryOnceMore;

    private readonly RailAction _tryAgain;
    private readonly RailAction _alone;
    private readonly RailAction _copyCode;
    private readonly RailAction _startOver;
    private readonly RailAction _keepWaiting;
    private readonly RailAction _restoreShop;
    private readonly RailAction _startFresh;

    private DateTimeOffset _since;
    private DateTimeOffset? _keptLookedAt;
    private bool _freshBusy;
    private string? _keptSaid;
    private bool _looking;
    private RegisterRemoval? _outOfUse;

    /// <summary>The exact title of <see cref="RestoreShopCommand"/>, used by its dialogs too.</summary>
    public const string RestoreShopTitle = "Restore this shop from a backup";

    /// <summary>The exact title of <see cref="StartFreshCommand"/>, for the same reason.</summary>
    public const string StartFreshTitle = "Start this shop fresh";

    /// <summary>How the fresh start's wait pauses between asks; a test can set its own.</summary>
    public Func<TimeSpan, CancellationToken, Task> FreshStartDelay { get; set; } = Task.Delay;

    public RestoreHoldViewModel(RegisterServices services, UpdateAtHand? update = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        // The update message is empty for a computer out of use, since no update changes that.
        _s = services;
        // Injectable, so a test can give it an updates desk of its own.
        Update = update ?? new UpdateAtHand(
            services.Updates, services.Dialogs,
            () => IsOutOfUse ? string.Empty : "It may fix what keeps this register waiting here.");
        // Ready decides whether the update key is on the rail.
        Update.PropertyChanged += (_, e) =>
        {
            // The update key is on the rail only while an update is ready, so Keys is raised when
            // Ready changes.
            if (e.PropertyName == nameof(JalmeTia.ViewModels.Updates.UpdateAtHand.Ready))
                OnPropertyChanged(nameof(Keys));
        };

        TryAgainCommand = new AsyncRelayCommand(TryAgainAsync,
            () => IsPaused && !_trying);
        AloneCommand = new AsyncRelayCommand(AloneAsync,
            () => IsPaused && !_trying);
        // A computer that was never let in can throw its join away and begin the setup again.
        StartOverCommand = new AsyncRelayCommand(StartOverAsync,
            () => IsPaused && Joining && !_trying);
        // A restored computer has to be set up on GALBERIX's site before it can sell.
        ActivateCommand = new AsyncRelayCommand(ActivateAsync,
            () => IsPaused && NeedsLicence && _s.SiteActivation is not null && !_trying);
        // Copies this computer's pairing code for the other register.
        CopyCodeCommand = new RelayCommand(() => CopyRequested?.Invoke(this, Code), () => HasCode);

        // The bottom rail's hints, enabled with the commands: F5 tries, Alt+O goes on alone after a
        // warning and the admin PIN, Ctrl+C copies the code, Esc restarts this computer's join.
        _tryAgain = new RailAction("F5", "Try again", TryAgainCommand, RailTone.Primary, true) { Help =
            "Looks for the other register again: it gives this computer its new register number, then this one fetches everything newer from it; selling starts again once it has. " +
            "A new computer joining asks first for the PIN of the admin who adds it." };
        _alone = new RailAction("Alt+O", "No other register (admin PIN)", AloneCommand, RailTone.Caution, true) { Help =
            "For a shop with only this register: takes the next register number itself and goes on without catching up, after a warning and the admin PIN. Recorded." };
        _copyCode = new RailAction("Ctrl+C", "Copy the code", CopyCodeCommand, RailTone.Normal, true) { Help =
            "Copies this computer's pairing code, to paste into a message or a note for whoever is at the other register." };
        _startOver = new RailAction("Esc", StartOverLabel, StartOverCommand, RailTone.Caution, true) { Help =
            "For a new computer whose join is stuck: throws away this pairing code and the half-finished join after a warning, closes the program, and the next start begins the setup again with a new code. Recorded." };
        RestoreShopCommand = new AsyncRelayCommand(RestoreShopAsync,
            () => OffersRestore && !_trying);
        StartFreshCommand = new AsyncRelayCommand(StartFreshAsync,
            () => OffersFreshStart && !_trying);
        _keepWaiting = new RailAction("F5", "Keep waiting for the other register", TryAgainCommand, RailTone.Normal, true) { Help =
            "Looks for the shop's other register again and keeps waiting for it: it adds this computer and gives it its number, then this one copies the shop's records from it." };
        _restoreShop = new RailAction("Alt+B", RestoreShopTitle, RestoreShopCommand, RailTone.Primary, true) { Help =
            "With no other register of the shop online: restores the shop onto this computer from a backup - GALBERIX's backup server (the owner's password for owner-portal.example and authenticator code open it), a folder or USB drive (the recovery key) - then this computer takes its register number and sells. Another register that comes back later catches up with it." };
        _startFresh = new RailAction("Alt+N", StartFreshTitle, StartFreshCommand, RailTone.Danger, true) { Help =
            "Only when GALBERIX holds no backup and every old register is gone for good: starts the shop again, empty, on this computer under the same company. Every other register of the company is taken out of use on GALBERIX's site. Asks first, then the owner's authenticator code, then waits for the owner to follow the link GALBERIX's site emails them." };
        LetBackInCommand = new AsyncRelayCommand(() => LeaveAsync(StartOverWay.Join),
            () => IsOutOfUse && !_trying);
        OutOfUseStartOverCommand = new AsyncRelayCommand(() => LeaveAsync(StartOverWay.Choices),
            () => IsOutOfUse && !_trying);
        _letBackIn = new RailAction("Ctrl+J", LetBackInLabel, LetBackInCommand, RailTone.Primary, true) { Help =
            "For a computer taken out of use: asks to join the shop again as a new computer, after a warning - a new key and a new pairing code, approved on GALBERIX's site or by an admin on another register. The program closes and opens again on joining. Nothing is deleted; recorded." };
        _outOfUseStartOver = new RailAction("Esc", StartOverLabel, OutOfUseStartOverCommand, RailTone.Caution, true) { Help =
            "For a computer taken out of use: goes back to the first steps, after a warning - the program closes and opens again on the setup's choices: a new shop, joining the shop, or restoring from a backup. Nothing is deleted; recorded." };

        // The nobody-answered minute is counted from when this screen was built.
        _since = _s.Clock.Now;
        _activate = new RailAction("Alt+A", "Activate this computer", ActivateCommand, RailTone.Primary, true) { Help =
            "For a restored computer: sets it up on GALBERIX's site - the owner adds it there, choosing the register it replaces or none. It must be set up there before the other register adds it or it goes on alone." };

        // Changes to the hold and to the removal arrive on a background thread: the screen is told on
        // its own thread.
        if (_s.Restore is { } restore) restore.Changed += (_, _) => OnScreen(Refresh);
        // Another register's link changed: a refusal may have been given or lifted.
        if (_s.LinkWatch is { } links) links.Changed += (_, _) => RefreshWaiting();
        // Removal changes arrive on a background thread like the hold's, so they go through
        // OnScreen too.
        _s.Removal.Changed += (_, _) => OnScreen(OutOfUseChanged);
        // Seeded here so the first OutOfUseChanged only reacts to a real change between null and
        // not null.
        _outOfUse = _s.Restore?.OutOfUse;

        Status = Waiting();
    }

    /// <summary>True while this register is paused: there is a restore hold.</summary>
    public bool IsPaused => _s.Restore?.Hold is not null;

    /// <summary>The one update on offer, from the shop over the network or from GALBERIX's site.</summary>
    public UpdateAtHand Update { get; }

    /// <summary>Updating is safe here: this computer is paused and is not catching up.</summary>
    public bool IdleForUpdate => IsPaused && !_trying;

    /// <summary>
    /// The rail keys, built from the state. <b>Alt-U</b> is the update, offered first while there is one.
    /// </summary>
    public IReadOnlyList<RailAction> Keys
    {
        get
        {
            RailAction? updateKey = Update.Key;
            // Out of use offers only its two ways; a restored computer that still needs the
            // licence puts activation first while the site can take it.
            IReadOnlyList<RailAction> rest =
                IsOutOfUse ? [_letBackIn, _outOfUseStartOver]
                : NeedsLicence && _s.SiteActivation is not null ? [_activate, ..KeysAfterActivation]
                : KeysAfterActivation;
            // The update key, when present, always comes first.
            return updateKey is null ? rest : [updateKey, ..rest];
        }
    }

    private IReadOnlyList<RailAction> KeysAfterActivation => OffersRestore
        ? [_keepWaiting, _restoreShop, ..(OffersFreshStart ? new[] { _startFresh } : []), ..(HasCode ? new[] { _copyCode } : []), _startOver]
        : Joining
            ? HasCode
                ? [_tryAgain, ..(FreshStartWaits ? new[] { _startFresh } : []), _copyCode, _startOver]
                : [_tryAgain, ..(FreshStartWaits ? new[] { _startFresh } : []), _startOver]
            : HasCode ? [_tryAgain, _alone, _copyCode] : [_tryAgain, _alone];

    /// <summary>
    /// True while another register of this shop is online on the register network.
    /// </summary>
    public bool PeerOnline =>
        _s.LinkStatus?.Invoke().Any(p => p.Connected) == true
        || _s.Restore is DatabaseRestore { OthersReachable: true };

    /// <summary>
    /// True while a new computer with no number yet, and no other register online, may restore the shop
    /// onto itself from a backup.
    /// </summary>
    public bool OffersRestore =>
        IsPaused && Joining && _s.Restore?.Hold is { NewNumber: null } && !NeedsLicence
            && _s.RestoreSources is not null && !IsOutOfUse && !PeerOnline;

    /// <summary>
    /// The fresh start, for the last resort: GALBERIX's site holds no backup of the shop, or a fresh start
    /// asked for earlier is still kept.
    /// </summary>
    public bool OffersFreshStart =>
        OffersRestore
        && _s.ShopSite is not null
        && Facts is { Backup: null }
        || FreshStartWaits;

    /// <summary>True once a join has waited and no other register of the shop has answered it.</summary>
    [ObservableProperty]
    public partial bool NobodyAnswered { get; private set; }

    /// <summary>
    /// How long a new computer waits to hear a register of the shop before the screen says nobody answered.
    /// </summary>
    public static readonly TimeSpan NobodyAnswersAfter = TimeSpan.FromMinutes(1);

    /// <summary>GALBERIX's site's account of the company.</summary>
    [ObservableProperty]
    public partial ShopFacts? Facts { get; private set; }

    [ObservableProperty]
    public partial IReadOnlyList<string> FactsLines { get; private set; } = [];

    private bool _askingFacts;

    /// <summary>The title of the second screen.</summary>
    public static string NobodyAnsweredHeading => "No other register of the shop has answered";

    /// <summary>What to do next on the second screen, depending on whether GALBERIX holds a backup.</summary>
    public string NobodyAnsweredNote => OffersFreshStart
        ? "If the other register is only switched off, turn it on and wait (F5). "
            + "GALBERIX holds no backup: if every old register is gone for good, Alt-N starts the shop fresh on this computer."
        : "If the other register is only switched off, turn it on and wait (F5). "
            + "If it is gone, or will be off for a while, Alt-B restores the shop onto this computer from a "
            + $"backup, and it sells from then on; the other register catches up with it when it comes back.";

    /// <summary>Restores the shop onto this computer from a backup, choosing the source first.</summary>
    public IAsyncRelayCommand RestoreShopCommand { get; }

    /// <summary>Starts the shop again on this computer, empty - no backup, every old register gone.</summary>
    public IAsyncRelayCommand StartFreshCommand { get; }

    /// <summary>
    /// Checks, on a timer, whether nobody has answered for too long: no event fires for silence, so
    /// something has to ask again. Also asks GALBERIX's site about the shop and a kept fresh start when due.
    /// </summary>
    public async Task CheckAloneAsync()
    {
        AskSiteIfDue();
        OutOfUseChanged();
        await LookAtKeptFreshStartAsync();
        // The nobody-answered clock restarts whenever a peer is online or the screen is not a
        // paused join, so only an unbroken minute of silence counts.
        if (PeerOnline || !IsPaused || !Joining) _since = _s.Clock.Now;
        // NobodyAnsweredAfter is one minute: a join paused since 10:00 with nobody online shows
        // the second screen from 10:01.
        NobodyAnswered = OffersRestore && _s.Clock.Now - _since >= NobodyAnswersAfter;
        // Facts is asked for at most once while it stays null and no other ask is running; a
        // failure leaves it null, so the next tick asks again.
        if (OffersRestore && Facts is null && !_askingFacts && _s.ShopSite is { } site)
        {
            _askingFacts = true;
            try
            {
                Facts = await site.ShopFactsAsync();
                FactsLines = Facts.Lines(_s.Clock.Now);
            }
            catch (BackupDestinationException failure)
            {
                // Only BackupDestinationException is caught: the failure is shown in the facts
                // lines and the tick goes on.
                FactsLines = ["GALBERIX's site could not be asked about the shop: " + failure.Message];
            }
            finally
            {
                _askingFacts = false;
            }
        }
        Refresh();
    }

    /// <summary>Activates a restored computer against GALBERIX's site.</summary>
    public IAsyncRelayCommand ActivateCommand { get; }

    /// <summary>True while this register was restored and has not been set up on GALBERIX's site yet.</summary>
    public bool NeedsLicence => IsPaused && _s.Licence is { Held: true, Own.Standing: LicenceStanding.NoLicence };

    /// <summary>What the holding message says, with or without a place to act at.</summary>
    public string ActivateFirst => _s.SiteActivation is not null
        ? "This computer was restored and has to be set up on GALBERIX's site before it can sell. "
            + "Alt-A sets it up there - the owner adds it on GALBERIX's site - then F5 asks the other register to add it."
        : "This computer was restored and has to be set up on GALBERIX's site before it can sell. Call GALBERIX.";

    /// <summary>True while this register is a new register waiting to be let in.</summary>
    public bool Joining => _s.Restore?.Hold is { Joining: true };

    /// <summary>F5 - retry the catching up, which includes the PIN check of a newly added register.</summary>
    public IAsyncRelayCommand TryAgainCommand { get; }

    /// <summary>Alt+O - operate with no other register, after warning and the admin PIN.</summary>
    public IAsyncRelayCommand AloneCommand { get; }

    /// <summary>Esc - throw away the pairing code and restart this computer's join.</summary>
    public IAsyncRelayCommand StartOverCommand { get; }

    /// <summary>Fires once the join has been thrown away and the next start should show the setup menu.</summary>
    public event EventHandler? StartedOver;

    /// <summary>Copies <see cref="Code"/> for the other register.</summary>
    public IRelayCommand CopyCodeCommand { get; }

    /// <summary>Asks the screen's host to put this computer's pairing code on the clipboard.</summary>
    public event EventHandler<string>? CopyRequested;

    /// <summary>The page's title, for the screen and the tests.</summary>
    public static string Title => "Joining the shop";

    /// <summary>The shared frame: what the page is about and the keys.</summary>
    public DialogBranding Branding => IsOutOfUse
        ? new DialogBranding(
            "Taken out of use",
            OutOfUseHeading,
            "GALBERIX's site says this computer's key is out of use, so it can't be let in as it is. It can ask to join the shop again as a new computer, or go back to the first steps.",
            "Ctrl+J asks to be let back in. Esc starts over.")
        : !Joining
            ? new DialogBranding("Restore from a backup", Title,
                "This computer replaces a register, from its backup. It copies everything newer from the other register before it sells.",
                IsSyncing ? SyncHint : "F5 tries again. Alt+O goes on alone, after a warning and the admin PIN.",
                SetupFlow.RestoreSteps(4))
            : new DialogBranding("Join this shop's other register", Title,
                "This computer becomes a new register of the shop. The other register lets it in and gives it its number; then it copies everything the shop has - vendors, item types, settings and users - and selling starts.",
                IsSyncing ? SyncHint : "F5 tries again. Ctrl+C copies the code. Esc starts the join over.",
                SetupFlow.JoinSteps(IsSyncing ? 5 : 4));

    /// <summary>The heading: what the register is doing.</summary>
    public string Heading => IsOutOfUse ? OutOfUseHeading
        : IsSyncing ? "Copying the shop's records"
        : !Joining ? "Waiting for the other register"
        : "Waiting to be let in";

    /// <summary>The line under the heading.</summary>
    public string Lead => IsOutOfUse ? OutOfUseLead
        : IsSyncing ? SyncFrom
        : Joining
            ? BySite
                ? "The shop's main register adds this computer by itself when they connect: the owner added it on GALBERIX's site."
                : "An admin on the other register lets this computer in with its pairing code."
            : Explanation;

    /// <summary>True while the pairing code card is shown.</summary>
    public bool ShowCode => HasCode && !IsSyncing && !IsOutOfUse;

    /// <summary>The title of the pairing code card.</summary>
    public string CodeCardTitle => BySite
        ? "Or let it in on the other register"
        : "Let it in on the other register";

    /// <summary>Why this register is paused, and what happens next.</summary>
    public string Explanation
    {
        get
        {
            if (_s.Restore is not { Hold: { } hold } restore) return string.Empty;
            if (hold.Backup is { } kept && hold.ReplacesNone)
            {
                return "This computer was restored from " + kept.Name
                    + " - the shop's records as they were then. It is a new register"
                    + (hold.NewNumber is { } beside ? ", " + restore.Label(beside) + "," : " with a new number,")
                    + $" beside {restore.Label(kept.Register)}, which is still in use on GALBERIX's site. It copies everything newer from {Others} "
                    + "when it is on; with no other register online, Alt-O takes the number now and selling starts.";
            }
            if (hold.Backup is { } backup)
            {
                return $"This register was restored from {backup.Name} to replace {restore.Label(backup.Register)}. It is a new register"
                    + (hold.NewNumber is { } number ? ", " + restore.Label(number) + "," : " with a new number, which " + Others + " gives it,")
                    + $" and Register {backup.Register} is taken out of use. First it copies everything newer from {Others} - a short wait - so "
                    + "the vendors, gift cards and check numbers it works from are up to date; then selling starts."
                    + (hold.NewNumber is null && hold.Replaces is { } replaced
                        ? " " + ReplacedCannotLetIn(restore.Label(replaced), ReplacedGoneOnSite(restore, replaced))
                        : string.Empty);
            }
            return "This computer is joining the shop as a new register"
                + (hold.NewNumber is { } given ? ", " + restore.Label(given) + "." : ". " + Capital(Others) + " adds it and gives it its number.")
                + " Then it copies everything the shop has from " + Others
                + " - its vendors, item types, settings and users - a short wait, and selling starts.";
        }
    }

    /// <summary>Why the register this computer replaces cannot let it in, and the ways in there are.</summary>
    public static string ReplacedCannotLetIn(string replacedLabel, bool goneOnSite = false)
    {
        ArgumentNullException.ThrowIfNull(replacedLabel);
        return goneOnSite
            ? RegisterDesk.ReplacementWaysInGoneOnSite(replacedLabel)
            : replacedLabel + " itself cannot let this computer in: a register cannot take itself out of use. "
                + RegisterDesk.ReplacementWaysIn(replacedLabel, true);
    }

    /// <summary>
    /// A register retired on the site counts as gone here too, but not when the retired entry is
    /// this register.
    /// </summary>
    private bool ReplacedGoneOnSite(IRegisterRestore restore, int replaced) =>
        restore.GoneOnSite.Contains(replaced)
        || _s.RetiredOnSite().Any(r => r.Station == replaced && !r.IsThisRegister);

    /// <summary>The pairing code line, with what to do with it; empty while there is no code.</summary>
    public string CodeLine => _s.Restore?.PairingCode is { Length: > 0 } code
        ? "This computer's pairing code: " + code + ". " + HowTo
        : string.Empty;

    /// <summary>This computer's pairing code, or empty.</summary>
    public string Code => _s.Restore?.PairingCode ?? string.Empty;

    /// <summary>What to do with the pairing code, while there is one.</summary>
    public string CodeHowTo => HasCode ? HowTo : string.Empty;

    private string HowTo => BySite
        ? "The shop's main register adds this computer by itself when they connect: the owner added it on GALBERIX's site. Or, on "
            + Others + ": Settings > Registers > Add a register, and type this pairing code - then F5 here for the admin PIN."
        : "On " + Others + ": Settings > Registers > Add a register, and type this pairing code.";

    /// <summary>True while a new computer the owner added on GALBERIX's site waits for the main register to add it.</summary>
    public bool BySite =>
        Joining
        && _s.Restore?.Hold is { NewNumber: null, Backup: null }
        && _s.Licence is { Held: true } licence
        && licence.Own.MaySell;

    /// <summary>The steps of letting this computer in, for the pairing code card.</summary>
    public static IReadOnlyList<string> CodeSteps { get; } =
    [
        "On the other register: Settings > Registers > Add a register",
        "Type this computer's pairing code",
        "Then F5 here, for the admin's PIN",
    ];

    /// <summary>
    /// An empty text is returned as it is, so text[0] is never read on it.
    /// </summary>
    private static string Capital(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>The removal written down for this computer while it is paused, or <see langword="null"/>.</summary>
    public RegisterRemoval? OutOfUse => IsPaused ? _outOfUse : null;

    /// <summary>Whether the register was taken out of use.</summary>
    public bool IsOutOfUse => OutOfUse is not null;

    /// <summary>
    /// Plain words: this register was taken out of use, what it means, and what the two ways on do.
    /// </summary>
    public string OutOfUseLead
    {
        get
        {
            RegisterRemoval? removal = OutOfUse;
            return removal is null ? string.Empty
                : $"It was taken out of use on {removal.Where} on {When(removal)}{Detail(removal)}. Its key can never be let in again, so it can't join "
                    + "the shop as it is. Ctrl-J asks to be let back in: it joins the shop again as a new computer, with a new pairing code - approved on GALBERIX's site, or by an admin on another register. "
                    + "Esc starts over: back to the first steps - a new shop, joining the shop, or "
                    + (Joining ? "restoring from a backup." : "restoring from a backup. Its data is set aside first, never deleted.");
        }
    }

    /// <summary>Asks to be let back in: a new computer joins the shop, under a new key.</summary>
    public IAsyncRelayCommand LetBackInCommand { get; }

    /// <summary>Goes back to the first steps, after a warning.</summary>
    public IAsyncRelayCommand OutOfUseStartOverCommand { get; }

    /// <summary>
    /// True once the join was thrown away: the holding screen closes and the program starts over on its
    /// next start.
    /// </summary>
    public bool StartsAgain { get; private set; }

    /// <summary>The label of <see cref="LetBackInCommand"/>.</summary>
    public const string LetBackInLabel = "Be let back in";

    /// <summary>The label of <see cref="OutOfUseStartOverCommand"/>.</summary>
    public const string StartOverLabel = "Start over";

    /// <summary>The heading of a register taken out of use.</summary>
    public const string OutOfUseHeading = "This register has been taken out of use";

    /// <summary>What to press, for the status and the tests.</summary>
    public const string OutOfUseStatus =
        "Nothing more happens here until you choose: Ctrl-J to be let back in, or Esc to start over.";

    /// <summary>When the removal was written down, in this computer's time zone.</summary>
    private static string When(RegisterRemoval removal)
    {
        // Shown in this computer's time zone, whatever zone the removal was written in.
        DateTimeOffset at = TimeZoneInfo.ConvertTime(removal.RemovedAt, TimeZoneInfo.Local);
        return at.ToString("d MMM yyyy", CultureInfo.InvariantCulture) + " at " + ShopCoverage.Time(at);
    }

    /// <summary>" (why, by whom)" with whichever of the two is written down.</summary>
    private static string Detail(RegisterRemoval removal)
    {
        string? by = removal.By, why = removal.Why;
        return (by is { Length: > 0 }, why is { Length: > 0 }) switch
        {
            (true, true) => $" ({why}, by {by})",
            (true, false) => $" (by {by})",
            (false, true) => $" ({why})",
            _ => string.Empty,
        };
    }

    private void OnScreen(Action work)
    {
        // Runs the work at once when there is no captured context (as in a test) or when already
        // on the screen's thread; otherwise posts it, so background events never touch bound
        // properties off that thread.
        if (_screen is null || SynchronizationContext.Current == _screen) work();
        else _screen.Post(_ => work(), null);
    }

    private void OutOfUseChanged()
    {
        RegisterRemoval? now = _s.Restore?.OutOfUse;
        // Only a change between present and absent matters; a different removal replacing an
        // existing one is not announced again, so the log line is written once per removal.
        if (now is null == _outOfUse is null) return;
        _outOfUse = now;
        RegisterRemoval? removal = OutOfUse;
        if (removal is not null)
        {
            _s.Log.Write("Security", $"The joining screen now says this computer was taken out of use on {removal.Where}; " +
                "it offers to be let back in (Ctrl-J) or to start over (Esc).");
            // A removal overrides the nobody-answered screen: only the two ways out of use are
            // offered.
            NobodyAnswered = false;
        }
        Status = Waiting();
        Update.WhyChanged();
        Refresh();
    }

    /// <summary>How long this computer waits before it asks GALBERIX's site again whether its key is still in use.</summary>
    public static readonly TimeSpan AskSiteEvery = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Asks GALBERIX's site whether the key was taken out of use, at most once every <see cref="AskSiteEvery"/>.
    /// </summary>
    private void AskSiteIfDue()
    {
        if (!IsPaused || IsOutOfUse || _s.CheckIn is not { } watcher) return;
        DateTimeOffset now = _s.Clock.Now;
        // The now >= last test makes a clock set back count as due, so a backwards clock change
        // cannot stop the asking for a long time. With the 10 minute rule, asks at 10:00 and 10:04
        // ask once; 10:10 asks again.
        if (_askedSiteAt is { } last && now - last < AskSiteEvery && now >= last) return;
        _askedSiteAt = now;
        _ = watcher.CheckInNowAsync();
    }

    private DateTimeOffset? _askedSiteAt;

    /// <summary>
    /// Leaves a computer taken out of use, after a warning: to be let back in as a new computer, or back
    /// to the first steps. A computer that holds the shop's data sets it aside under an admin's authorization.
    /// </summary>
    private async Task LeaveAsync(StartOverWay way)
    {
        if (_s.Restore is not { } restore || restore.Hold is not { } didHold
            || OutOfUse is not { } removal) return;

        bool join = way is StartOverWay.Join;
        string what = join ? "Be let back in (Ctrl-J)" : "Start over (Esc)";
        string nothingToLose = didHold.Joining
            ? "Nothing of the shop's is on this computer yet."
            : "A backup of this computer's data is taken first, into the backups folder beside it, and its data is set aside, not deleted.";
        string codeGone = didHold.Joining && Code.Length > 0 ? $"the pairing code {Code} is thrown away, " : string.Empty;
        var warning = new ConfirmViewModel(what,
            $"This register was taken out of use on {removal.Where}: its key can never be let in again. "
            + (join
                ? $"To be let back in, it joins the shop again as a new computer: {codeGone}"
                    + "the program closes and opens again on joining the shop - set it up on GALBERIX's site, where the owner approves it, "
                    + "or have an admin on another register add it with the new code. "
                : $"It goes back to the first steps: {codeGone}"
                    + "the program closes and opens again on the setup's choices - a new shop, joining the shop, or restoring from a backup. ")
            + $"{nothingToLose} {(join ? "Ask to be let back in?" : "Start over?")}", join ? LetBackInLabel : StartOverLabel);
        if (!await _s.Dialogs.ShowAsync(warning)) return;

        string said;
        try
        {
            // A joining computer holds none of the shop's data, so no admin is asked; a restored
            // one sets its data aside only under DeactivateTerminal.
            if (didHold.Joining) said = restore.AbandonJoin(way);
            else
            {
                AuthorizationResult authorized = await _s.Authorization.RequireAsync(Permission.DeactivateTerminal,
                    join
                        ? "Set this computer's data aside and join the shop again as a new register"
                        : "Set this computer's data aside and start over");
                if (!authorized.Granted) return;
                said = restore.StartOverAsNewRegister(authorized.Operator, way)
                    + (authorized.AdminPinEntered ? " (admin PIN)" : string.Empty);
            }
        }
        catch (Exception failure) when (failure is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Status = "Nothing was changed: " + failure.Message;
            return;
        }

        // Recorded only after the change went through; a refused authorization or a failure
        // returns before.
        _s.RecordSecurity(said);
        Status = said;
        StartsAgain = true;
        Refresh();
        StartedOver?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Throws away this computer's join after a warning, so the program starts the setup again on its
    /// next start. A kept fresh start is settled first.
    /// </summary>
    private async Task StartOverAsync()
    {
        if (_s.Restore is not { } restore || restore.Hold is not { Joining: true })
            return;

        // Settled first: the kept fresh start would otherwise be thrown away with the join.
        (bool goOn, Action? startedOverThen) = await KeptFreshStartSettledAsync(
            "Start this computer's join over (Esc)", "starting this computer's join over");
        if (!goOn) return;

        string codeString = Code.Length > 0 ? Code : "(none yet)";
        var warning = new ConfirmViewModel("Start this computer's join over (Esc)",
            $"This computer stops joining with the pairing code {codeString}. The code is thrown away and the program closes and opens again on the setup's choices: choose Join to get a new code, then have it added again. "
            + $"If the other register already added this computer, it shows there as added and not joined yet: take that number out of use (Settings > Registers, Alt-R). On GALBERIX's site this computer stays a paid-for register under the old code until the owner takes it out of use on the site's Registers page; the new join signs in and is added as another. "
            + $"Nothing of the shop's is on this computer yet. Start over?",
            StartOverLabel);
        if (!await _s.Dialogs.ShowAsync(warning)) return;

        try
        {
            Status = restore.AbandonJoin(StartOverWay.Choices);
        }
        catch (InvalidOperationException refused)
        {
            Status = refused.Message;
            return;
        }

        // The kept request is forgotten only after the join was really thrown away; a refusal
        // returns above with the request still kept.
        startedOverThen?.Invoke();
        _s.RecordSecurity(Status);
        StartsAgain = true;
        Refresh();
        StartedOver?.Invoke(this, EventArgs.Empty);
    }

    private static string? LastCheckProblem(string text) =>
        string.IsNullOrWhiteSpace(text) || ParseCheck(text) is not null ? null
            : "Type the check number as it is printed (5012).";

    /// <summary>
    /// A check number as it is printed: up to nine digits, above zero; anything else is refused.
    /// </summary>
    private static long? ParseCheck(string text)
    {
        // NumberStyles.None allows digits only: no sign, no separators, no spaces inside; 5012
        // passes, 0 and 1,000,000,000 are refused.
        return long.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out long value)
            && value is > 0 and <= 999_999_999
                ? value
                : null;
    }

    private void Refresh()
    {
        OnPropertyChanged(nameof(IsPaused));
        OnPropertyChanged(nameof(Explanation));
        OnPropertyChanged(nameof(Branding));
        OnPropertyChanged(nameof(Heading));
        OnPropertyChanged(nameof(Lead));
        OnPropertyChanged(nameof(CodeCardTitle));
        OnPropertyChanged(nameof(CodeLine));
        OnPropertyChanged(nameof(Code));
        OnPropertyChanged(nameof(CodeHowTo));
        OnPropertyChanged(nameof(HasCode));
        OnPropertyChanged(nameof(ShowCode));
        OnPropertyChanged(nameof(Joining));
        OnPropertyChanged(nameof(Keys));
        OnPropertyChanged(nameof(NeedsPin));
        OnPropertyChanged(nameof(NeedsLicence));
        OnPropertyChanged(nameof(OffersRestore));
        OnPropertyChanged(nameof(OffersFreshStart));
        OnPropertyChanged(nameof(NobodyAnsweredNote));
        OnPropertyChanged(nameof(IsOutOfUse));
        OnPropertyChanged(nameof(OutOfUse));
        OnPropertyChanged(nameof(OutOfUseLead));
        // Nobody-answered is only meaningful while restore is on offer; a peer coming online or a
        // number being given clears it.
        if (!OffersRestore) NobodyAnswered = false;
        // An empty status while idle and paused is filled with the waiting line, so the screen
        // never shows nothing.
        if (!_trying && IsPaused && Status.Length == 0) Status = Waiting();
        ActivateCommand.NotifyCanExecuteChanged();
        TryAgainCommand.NotifyCanExecuteChanged();
        CopyCodeCommand.NotifyCanExecuteChanged();
        AloneCommand.NotifyCanExecuteChanged();
        StartOverCommand.NotifyCanExecuteChanged();
        RestoreShopCommand.NotifyCanExecuteChanged();
        StartFreshCommand.NotifyCanExecuteChanged();
        LetBackInCommand.NotifyCanExecuteChanged();
        OutOfUseStartOverCommand.NotifyCanExecuteChanged();
    }

    /// <summary>What the copy of the shop's records takes, for the screen and the tests.</summary>
    public static string SyncNote => "Everything the shop has comes across - a shop with years of history takes a few minutes. Selling starts here the moment it is done.";

    /// <summary>The hint while this register is catching up.</summary>
    private const string SyncHint = "Nothing to do: selling starts here the moment the copy is done.";

    /// <summary>What this screen last said, for the debug build's duplicate check.</summary>
    private string? _screenSaid;

    /// <summary>
    /// The refusal line last shown, for <see cref="RefreshWaiting"/>: once the refusal is over, the status
    /// goes back to waiting only if it still shows that line.
    /// </summary>
    private string? _refusalShown;

    [Conditional("DEBUG")]
    private void DebugScreen(string value)
    {
        // Digits are replaced by # so lines differing only in counts compare alike.
        string text = System.Text.RegularExpressions.Regex.Replace(value, @"[0-9][0-9,]*", "#");
        _ = Interlocked.Exchange(ref _screenSaid, text) != text;
    }

    /// <summary>True when a pairing code is on screen.</summary>
    public bool HasCode => CodeLine.Length > 0;

    /// <summary>What this computer says while it waits.</summary>
    [ObservableProperty]
    public partial string Status { get; private set; }

    partial void OnStatusChanged(string value) => DebugScreen(value);

    [ObservableProperty]
    public partial bool IsSyncing { get; private set; }

    partial void OnIsSyncingChanged(bool value)
    {
        OnPropertyChanged(nameof(Branding));
        OnPropertyChanged(nameof(Heading));
        OnPropertyChanged(nameof(Lead));
        OnPropertyChanged(nameof(ShowCode));
    }

    [ObservableProperty]
    public partial string SyncHeading { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string SyncCount { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial int SyncPercent { get; private set; }

    /// <summary>What is being copied now, over the bar.</summary>
    [ObservableProperty]
    public partial string SyncWhat { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string SyncFrom { get; private set; } = string.Empty;

    partial void OnSyncFromChanged(string value) => OnPropertyChanged(nameof(Lead));

    /// <summary>
    /// Captured at construction, so the view model must be built on the screen's thread for
    /// OnScreen to post back to it.
    /// </summary>
    private readonly SynchronizationContext? _screen = SynchronizationContext.Current;

    private void Syncing(CatchUpProgress progress)
    {
        string from = _s.Restore?.Label(progress.From) ?? _s.Registers.Current().Label(progress.From);
        SyncHeading = $"Copying the shop's records from {from}";
        SyncFrom = $"From {from}.";
        SyncCount = progress.Count;
        SyncPercent = progress.Percent;
        string what = SyncWords.Describe(progress.Kinds);
        if (what is { Length: > 0 }) SyncWhat = "Now: " + what;
        IsSyncing = true;
    }

    private void SyncingEnded()
    {
        IsSyncing = false;
        SyncWhat = string.Empty;
    }

    /// <summary>Fires once the others have been caught up with and sales are allowed.</summary>
    public event EventHandler? Released;

    /// <summary>The other registers, as they are named on this screen.</summary>
    private string Others
    {
        get
        {
            if (Joining) return "the other register";
            IRegisterRestore? restore = _s.Restore;
            RegisterList list = _s.Registers.Current();
            // Taken out of use on GALBERIX's site, as this register or the restore heard it.
            HashSet<int> gone = _s.GoneOnSite().Union(restore?.GoneOnSite ?? new HashSet<int>()).ToHashSet();
            var others = (restore?.OtherRegisters ?? [])
                .Union(_s.Coverage().Others.Select(o => o.Register))
                .Union(list.InUse.Select(r => r.Station))
                .Where(r => r != restore?.Hold?.Replaces
                            && r != _s.Settings.Station.RegisterNumber
                            && !list.IsRetired(r)
                            && !gone.Contains(r))
                .Order()
                .ToList();
            // With no register left to name, the generic wording stays, so the sentences still
            // read.
            return others.Count == 0
                ? "the other register"
                : string.Join(" and ", others.Select(r => restore?.Label(r) ?? list.Label(r)));
        }
    }

    private string Waiting()
    {
        if (IsOutOfUse) return OutOfUseStatus;
        if (NeedsPin) return PinFirst;
        if (NeedsLicence) return ActivateFirst;
        // A refusal from the other register is said plainly, rather than waiting in silence.
        string? refusal = RefusalLine();
        // Remembered so RefreshWaiting can tell whether the status on screen is still this
        // refusal.
        _refusalShown = refusal;
        return refusal
            ?? (BySite
                ? "Waiting for the shop's main register to add this computer, as the owner did on GALBERIX's site. Selling starts once it has caught up from it."
                : $"Waiting for {Others}. Selling starts once it has caught up from it.");
    }

    /// <summary>
    /// The other register's refusal, said plainly, and <see langword="null"/> while there is none.
    /// </summary>
    private string? RefusalLine() =>
        _s.LinkRefusal?.Invoke() is { } refusal ? Refused(refusal, Joining) : null;

    /// <summary>The refusal, said for this computer, whichever way it is trying to go on.</summary>
    public static string Refused(PeerRefusal refusal, bool joining)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        // Register numbers above zero are named; 0 or less reads as "The other register".
        string who = refusal.Register > 0
            ? "Register " + refusal.Register.ToString(CultureInfo.InvariantCulture) : "The other register";
        string why = refusal.Why.TrimEnd();
        // A full stop is added only when the reason has words and does not already end with one.
        if (why.Length > 0 && why[^1] != '.') why += ".";
        string need = joining
            ? "Press Esc to start over and join as a new register."
            : "This computer was restored from a backup and keeps its data: to join afresh, install the program again on a computer with no data, or call GALBERIX.";
        return $"{who} refused this computer: {why} {need}";
    }

    /// <summary>
    /// Called when the other register's link changes: shows a refusal, or says that the refusal is over.
    /// </summary>
    /// <remarks>
    /// Only while the screen is waiting: once catching up has begun, the status is not sent back to waiting.
    /// </remarks>
    public void RefreshWaiting()
    {
        // A refusal is only shown or withdrawn while idle; during catching up the progress owns
        // the status, and PIN or out-of-use wording takes precedence.
        if (_trying || !IsPaused || NeedsPin || IsOutOfUse) return;
        string? refusal = RefusalLine();
        if (refusal is not null)
        {
            Status = refusal;
            _refusalShown = refusal;
            return;
        }
        string? shown = _refusalShown;
        // The status goes back to waiting only if it still shows the refusal set earlier, so a
        // newer message, such as a result, is not overwritten when the refusal lifts.
        if (shown is not null && Status == shown) Status = Waiting();
    }

    /// <summary>True while the register is a new computer waiting with no number and no admin PIN typed yet.</summary>
    public bool NeedsPin =>
        Joining
        && _s.Restore?.Hold is { NewNumber: null }
        && _s.JoinPin is { Given: false }
        && !BySite;

    /// <summary>True while a computer the owner added on GALBERIX's site may still be given the admin PIN.</summary>
    public bool PinOffered =>
        Joining
        && _s.Restore?.Hold is { NewNumber: null }
        && _s.JoinPin is { Given: false }
        && BySite;

    /// <summary>What to say before the PIN is typed: it is the PIN of the admin on the other register.</summary>
    public static string PinFirst =>
        "First, F5: the PIN of the admin who will add this computer. "
        + "They type the same PIN on the other register.";

    /// <summary>Asks for the PIN when none is given yet, then tries.</summary>
    private async Task TryAgainAsync()
    {
        if ((NeedsPin || PinOffered) && _s.JoinPin is { } seam)
        {
            var entry = new PinEntryViewModel("Admin PIN",
                "The PIN of the admin who will add this computer on the other register. "
                + "They type the same PIN there; this computer checks the other register with it, so nobody else can pose as it.",
                pin =>
                {
                    // Give returns null for a taken PIN and the refusal text otherwise; the dialog
                    // shows the text and asks again.
                    string? refused = seam.Give(pin);
                    return refused is null ? new PinCheck(PinCheckOutcome.Correct, string.Empty) : new PinCheck(PinCheckOutcome.Wrong, refused);
                });
            bool typed = await _s.Dialogs.ShowAsync(entry);
            // A join that needs the PIN stops when the dialog was cancelled or no PIN was taken; a
            // site-added computer may skip the PIN and still try.
            if (!(typed && seam.Given) && NeedsPin) return;
            Status = Waiting();
        }
        await TryNowAsync();
    }

    /// <summary>
    /// Catches up with the others and releases the hold once they are all caught up, so sales can begin.
    /// </summary>
    /// <remarks>
    /// A second ask while the first still runs is not dropped: the catching up runs once more once this
    /// one ends.
    /// </remarks>
    public async Task TryNowAsync()
    {
        if (_s.Restore is not { Hold: not null } restore) return;

        if (IsOutOfUse)
        {
            Status = OutOfUseStatus;
            Refresh();
            return;
        }
        // A second ask while one runs only sets _tryOnceMore; the running loop sees it after its
        // pass and catches up once more, so asks that arrive together collapse into one extra
        // pass, never more.
        if (_trying)
        {
            _tryOnceMore = true;
            return;
        }
        if (NeedsPin)
        {
            Status = PinFirst;
            return;
        }
        // Read the licence before deciding: an activation may have arrived since.
        _s.Licence.Refresh();
        if (NeedsLicence)
        {
            Status = ActivateFirst;
            Refresh();
            return;
        }

        // Set before Refresh so the commands' CanExecute, which all test !_trying, turn off while
        // the catching up runs.
        _trying = true;
        Refresh();
        try
        {
            do
            {
                _tryOnceMore = false;
                CatchUpResult result;
                try
                {
                    // CatchUpAsync reports progress through Reported, which runs on the worker
                    // thread that reports; OnScreen then moves the update to the screen's thread.
                    // A report that lands after the try ended finds _trying false and is dropped,
                    // so it cannot set IsSyncing or Status back after SyncingEnded.
                    result = await restore.CatchUpAsync(new Reported(p =>
                        // Progress arrives on a worker thread: it is shown on the screen's own thread,
                        // and only while the screen is still trying.
                        OnScreen(() =>
                        {
                            if (!_trying) return;
                            Status = p.Describe(); Syncing(p);
                        })));
                }
                catch (Exception failure) when (failure is not OutOfMemoryException)
                {
                    string said = $"The catching up stopped: {Problems.Plain(failure)} F5 tries again.";
                    _s.Errors?.Write("Catching up from another register", said, failure);
                    SyncingEnded();
                    Status = said;
                    // continue jumps to the while test, so a failure repeats only when another ask
                    // arrived meanwhile; otherwise the message stays on screen until F5.
                    continue;
                }

                SyncingEnded();
                // With no register answering (not caught up and no From) the status goes back to
                // the plain waiting line rather than a result message that names nobody.
                Status = !result.CaughtUp && result.From is null ? Waiting() : result.Message;
                if (!result.CaughtUp) continue;
                _s.Log.Write("Security", result.Message);
                Released?.Invoke(this, EventArgs.Empty);
                return;
            }
            while (_tryOnceMore && restore.Hold is not null);
        }
        finally
        {
            // Cleared in finally so a throw, a return after Released, or a failure all leave the
            // commands enabled again and no pending extra pass behind.
            _trying = false;
            _tryOnceMore = false;
            SyncingEnded();
            Refresh();
        }
    }

    private readonly RailAction _activate;
    private readonly RailAction _letBackIn;
    private readonly RailAction _outOfUseStartOver;

    /// <summary>
    /// A <see cref="IProgress{T}"/> that runs its report on the thread that reports, rather than posting
    /// it like <see cref="Progress{T}"/> does.
    /// </summary>
    private sealed class Reported(Action<CatchUpProgress> report) : IProgress<CatchUpProgress>
    {
        public void Report(CatchUpProgress value) => report(value);
    }

    /// <summary>
    /// Why this computer will not go on alone from a backup that knows nothing of registers GALBERIX's site lists.
    /// </summary>
    public static string AloneRefusedForStrangers(IReadOnlyList<ShopFactsRegister> strangers, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(strangers);
        List<string> named = strangers
            .Select(r => r.LastSeenAt is { } seen ? r.Label + " (last seen " + ShopFacts.Ago(seen, now) + ")" : r.Label)
            .ToList();
        string which = named.Count switch
        {
            0 => "registers",
            1 => named[0],
            _ => string.Join(", ", named.Take(named.Count - 1)) + " and " + named[^1],
        };
        bool one = named.Count == 1;
        string them = one ? "it" : "them";
        string their = one ? "its" : "their";
        return $"GALBERIX's site says the shop has {which}, which this backup knows nothing about: it was taken before {(one ? "that register was" : "they were")} added. "
            + "This computer has not taken a number. A register that went on alone from this backup could never be let in by "
            + $"{them}: nothing it sold would reach {them}, and nothing of {their} would reach it. "
            + $"Instead, with {(one ? "it" : "one of them")} on, an admin there adds this computer: Settings > Registers > Add a register, Alt-N, and the 12-character pairing code on its screen, then the admin PIN; then F5 here. "
            + $"If {(one ? "it is" : "every one of them is")} gone for good, take {them} out of use on GALBERIX's site (Registers > Take out of use), then press Alt-O again.";
    }

    /// <summary>What to say when GALBERIX's site names register numbers that cannot be right.</summary>
    public static string SiteNumbersNotRight(int highest) =>
        string.Create(CultureInfo.InvariantCulture,
            $"GALBERIX's site says register numbers up to {highest:N0} are in use, which cannot be right (the most there can be is {999_999:N0}). Nothing was changed. Call GALBERIX.");

    /// <summary>What to say when GALBERIX's site could not be asked which register numbers are in use.</summary>
    public static string NoFactsNoNumber(string why) =>
        "GALBERIX's site could not be asked which register numbers are in use (" + why + "), so this computer has not taken a number: it could take one another computer already sells as. "
        + "Nothing was changed. Check this computer's internet connection and press Alt-O again - or, if another register of the shop is only switched off, turn it on and wait (F5).";

    /// <summary>
    /// Restores the shop onto this computer from a backup, chosen from the restore sources, then catches
    /// up - or goes on alone when no other register is online.
    /// </summary>
    private async Task RestoreShopAsync()
    {
        if (!OffersRestore || _s.Restore is not DatabaseRestore restore || _s.RestoreSources is not { } sources)
            return;

        (bool goOn, Action? restoredThen) = await KeptFreshStartSettledAsync(
            RestoreShopTitle, "restoring a backup onto this computer");
        if (!goOn) return;

        // The restore sources are read when the key is pressed, so sources added while the screen
        // waits are offered.
        var steps = new RestoreSteps(_s.Dialogs, restore.Database.Path, sources(), _s.RecordSecurity, false);
        string? said;
        try
        {
            said = await ShopRestoreFlow.RunAsync<string>(steps, async (backup, backups, key) =>
            {
                // StillSeated counts a register as in use while Facts is unknown, so without the
                // site's account the restored computer is a new register beside it rather than
                // replacing it.
                bool replacesNone = StillSeated(backup.Register);
                var confirm = new ConfirmViewModel(RestoreShopTitle,
                    $"Restore {backup.Name} (Register {backup.Register}'s) onto this computer? It becomes a register of the shop with the shop's "
                    + "vendors, sales and settings as they were then. "
                    + (replacesNone
                        ? $"Register {backup.Register} is still in use on GALBERIX's site, so it is left as it is: this computer is a new register beside it. "
                        : $"It replaces Register {backup.Register}, which is taken out of use. ")
                    + "This computer keeps its place on GALBERIX's site. What was sold after the backup comes back from the other register when it is on again.",
                    "Restore", false);
                // null! is the way the flow is told the owner said no; the caller below then
                // returns without a change.
                if (!await _s.Dialogs.ShowAsync(confirm)) return null!;
                string file = backups.Catalog.Fetch(backup.Id)
                    ?? throw new InvalidOperationException(backup.Name + " could not be fetched from where it is kept.");
                return restore.RestoreOntoJoin(backup, file, key, replacesNone, _s.Secrets.Wrapper);
            });
        }
        catch (Exception failure) when (failure is InvalidOperationException or IOException
            or BackupDestinationException or CryptographicException)
        {
            await _s.Dialogs.ShowAsync(new MessageViewModel(RestoreShopTitle, "Nothing was restored: " + failure.Message));
            return;
        }
        if (said is null) return;

        restoredThen?.Invoke();
        Status = said;
        Refresh();
        await TryNowAsync();
        // When catching up did not release the hold and no peer is online, the restored shop goes
        // on alone, behind the admin PIN and warning of AloneAsync.
        if (IsPaused && !PeerOnline) await AloneAsync();
    }

    /// <summary>
    /// True unless GALBERIX's site's account shows <paramref name="register"/> is no longer in use: it lists no
    /// such register, and its backup does not name it as seated.
    /// </summary>
    private bool StillSeated(int register) =>
        Facts is not { } facts
        || facts.Registers.Any(r => r.Number == register)
        || facts.Backup is { RegisterSeated: true } backup && backup.Register == register;

    /// <summary>What a fresh start that did not happen says, from GALBERIX's site's answer.</summary>
    public static string NotStartedWords(FreshStartState? outcome, DateTimeOffset expiresAt) => outcome?.Status switch
    {
        null or FreshStartStatus.Pending =>
            "Stopped waiting, but GALBERIX's site could not be told: the link in the owner's email still works until " + Clock(expiresAt)
            + ". This computer keeps the request and keeps trying to cancel it. If the owner follows the link first, the other registers are taken out of use, and Alt-N then finishes starting the shop here - it does not ask for the owner's code again.",
        FreshStartStatus.Gone =>
            "GALBERIX's site no longer holds that request (it keeps one about a week), and lists no other register of the company: it is not known whether the owner followed the link. If the owner did, every other register is out of use already. Alt-N asks GALBERIX's site again and goes on from what it says.",
        FreshStartStatus.Unknown =>
            "GALBERIX's site answered in words this version of the program does not know (\"" + outcome!.Reason
            + "\"), so this computer cannot tell whether the shop was started fresh. Nothing was changed here, and the request is kept: update the program (Alt-U), then Alt-N looks again.",
        FreshStartStatus.Refused =>
            "Nothing was changed. " + (outcome!.Reason ?? "GALBERIX's site would not start the shop fresh."),
        FreshStartStatus.Expired =>
            "The link in the owner's email ran out before it was followed, so nothing was changed. Alt-N asks again.",
        FreshStartStatus.Superseded =>
            "A newer request to start this shop fresh replaced this one (one waits at a time), so nothing was changed here.",
        FreshStartStatus.Cancelled =>
            "Cancelled: nothing was changed, and the link in the owner's email no longer works.",
        FreshStartStatus.Failed =>
            "GALBERIX's site could not email the owner, so nothing was changed. Try again later.",
        _ => "Nothing was changed.",
    };

    private static string Clock(DateTimeOffset at) =>
        at.ToLocalTime().ToString("h:mm tt", CultureInfo.CurrentCulture);

    private static string Dated(DateTimeOffset at) =>
        at.ToLocalTime().ToString("h:mm tt 'on' d MMM", CultureInfo.CurrentCulture);

    /// <summary>True while a new computer keeps a fresh start it asked GALBERIX's site for.</summary>
    public bool FreshStartWaits =>
        IsPaused && Joining && !IsOutOfUse && _s.ShopSite is not null
        && _s.Restore is DatabaseRestore { FreshStartKept: not null };

    /// <summary>
    /// Starts the shop again on this computer under the company's existing key, empty: no backup, every
    /// old register gone.
    /// </summary>
    private async Task StartFreshAsync()
    {
        // A second Alt-N while one runs is ignored; _keptLookedAt is set afterwards so the timer
        // waits a full period before it looks at the request again.
        if (_freshBusy) return;
        _freshBusy = true;
        try { await StartFreshOnceAsync(); }
        finally
        {
            _freshBusy = false;
            _keptLookedAt = _s.Clock.Now;
            Refresh();
        }
    }

    /// <summary>
    /// Asks GALBERIX's site how the kept fresh start stands, or cancels it. A request whose answer never arrived
    /// cannot be asked about: once past following, it counts as over if GALBERIX's site still lists other
    /// registers in use.
    /// </summary>
    private async Task<(FreshStartState? State, string? Said)> AskKeptAsync(
        DatabaseRestore restore, IShopSite site, FreshStartKept kept, bool cancel)
    {
        // A request with a lost answer has no id the site could answer for: only after its link
        // could no longer be followed, and only if the site's list shows a numbered register still
        // in use, is it treated as expired.
        if (kept.AnswerLost)
            return kept.PastFollowing(_s.Clock.Now) && (await NotFollowedByTheFactsAsync(restore, site, kept)).Decided is true
                ? (new FreshStartState(FreshStartStatus.Expired, null, null), null)
                : (null, "its answer never arrived, so GALBERIX's site cannot be asked about it");
        try
        {
            FreshStartState state = cancel
                ? await site.CancelFreshStartAsync(kept.Asked.RequestId)
                : await site.FreshStartStateAsync(kept.Asked.RequestId);
            // A superseded request is forgotten here, so it is not asked about again.
            if (state.Status == FreshStartStatus.Superseded)
                restore.ForgetFreshStart(kept.Asked.RequestId);
            else if (state.Status is FreshStartStatus.Gone)
            {
                // GALBERIX's site no longer holds the request: its list of registers decides.
                (bool? decided, string? said) = await NotFollowedByTheFactsAsync(restore, site, kept);
                // false means the list shows no numbered register, so the outcome is still open and
                // the site's Unknown answer is returned as it is; true counts as expired, null
                // means the list could not be read.
                if (decided is not false)
                    return decided is true ? (new FreshStartState(FreshStartStatus.Expired, null, null), null) : (null, said);
            }
            return (state, null);
        }
        catch (BackupDestinationException failure) { return (null, failure.Message); }
    }

    /// <summary>
    /// Whether GALBERIX's site's list of registers shows the kept fresh start was not followed; then it is
    /// forgotten. <see langword="null"/> when the site could not be asked.
    /// </summary>
    private async Task<(bool? Decided, string? Said)> NotFollowedByTheFactsAsync(
        DatabaseRestore restore, IShopSite site, FreshStartKept kept)
    {
        try
        {
            ShopFacts facts = await site.ShopFactsAsync();
            Facts = facts;
            FactsLines = facts.Lines(_s.Clock.Now);
            // With a numbered register still listed, the owner cannot have followed the link, since
            // following it takes every other register out of use; without one, nothing is decided.
            if (!facts.Registers.Any(r => r.Number is not null))
                return (false, null);
            restore.ForgetFreshStart(kept.Asked.RequestId);
            return (true, null);
        }
        catch (BackupDestinationException failure) { return (null, failure.Message); }
    }

    /// <summary>
    /// How often the waiting screen asks GALBERIX's site about the kept fresh start again: it is a web call.
    /// </summary>
    public static readonly TimeSpan KeptFreshStartLookEvery = TimeSpan.FromMinutes(2);

    /// <summary>Asks GALBERIX's site about the kept one, throttled and announced when the answer changed.</summary>
    private async Task LookAtKeptFreshStartAsync()
    {
        // _looking keeps timer ticks from overlapping while a web call is out, and _freshBusy
        // leaves the kept request to Alt-N while that runs.
        if (_looking || _freshBusy || !IsPaused || _s.ShopSite is not { } site
            || _s.Restore is not DatabaseRestore restore
            || restore.FreshStartKept is not { } kept)
            return;
        DateTimeOffset when = _s.Clock.Now;
        // Same throttle as AskSiteIfDue, every 2 minutes; a clock moved back asks at once rather
        // than waiting.
        if (_keptLookedAt is { } last && when - last < KeptFreshStartLookEvery && when >= last)
            return;
        _keptLookedAt = when;
        _looking = true;
        try
        {
            (FreshStartState? state, string? notAsked) = await AskKeptAsync(restore, site, kept, cancel: kept.Stopped);
            string? said = KeptWords(kept, state, notAsked, _s.Clock.Now);
            // Said and recorded only when the words changed, so a repeating timer does not flood
            // the security log with the same line; the check on _freshBusy again keeps a result
            // that lands during Alt-N from overwriting its status.
            if (said is not null && said != _keptSaid && !_freshBusy)
            {
                _keptSaid = said;
                _s.RecordSecurity("Start this shop fresh: " + said);
                if (!_trying && IsPaused) Status = said;
            }
        }
        finally
        {
            _looking = false;
            Refresh();
        }
    }

    /// <summary>
    /// What the fresh start this computer asked for says now, for its waiting screen;
    /// <see langword="null"/> while there is nothing to say.
    /// </summary>
    public static string? KeptWords(FreshStartKept kept, FreshStartState? state, string? notAsked, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(kept);
        if (state is null && kept.AnswerLost)
            return $"GALBERIX's site was sent the owner's code at {Dated(kept.AskedAt)} and its answer never arrived. If it took the code, it emailed the owner a link "
                + $"that works until {Dated(kept.Asked.ExpiresAt)}: followed, it takes every other register of the company out of use. Alt-N asks again - "
                + "while no other register of the shop is online and GALBERIX's site holds no backup - which replaces that link with one this computer can wait for or cancel.";
        if (state is null && kept.PastFollowing(now))
            return $"It is not known whether the owner followed the link for the fresh start asked for at {Dated(kept.AskedAt)} before it stopped working at {Dated(kept.Asked.ExpiresAt)}: GALBERIX's site cannot be reached ({notAsked}). If the owner did, every other register of the company is out of use, and "
                + "Alt-N finishes starting the shop here once GALBERIX's site can be reached. This computer keeps asking.";

        return state?.Standing switch
        {
            FreshStartStanding.Confirmed =>
                "The owner followed the link in the email: GALBERIX's site took every other register of the company out of use. "
                + "Alt-N finishes starting the shop on this computer - it does not ask for the owner's code again.",
            FreshStartStanding.Waiting =>
                $"A fresh start asked for at {Dated(kept.AskedAt)} is still waiting for the owner to follow the emailed link, which "
                + $"works until {Dated(kept.Asked.ExpiresAt)}. Alt-N goes on waiting for it; Esc there cancels it.",
            FreshStartStanding.OverUnchanged when state!.Status is FreshStartStatus.Superseded =>
                "The fresh start asked for earlier is over. " + NotStartedWords(state!, kept.Asked.ExpiresAt),
            FreshStartStanding.OverUnchanged or FreshStartStanding.NotKnown =>
                NotStartedWords(state!, kept.Asked.ExpiresAt),
            _ => kept.Stopped
                ? $"The fresh start stopped earlier could not be cancelled on GALBERIX's site yet ({notAsked}): the link in the owner's email works until {Dated(kept.Asked.ExpiresAt)}. This computer keeps trying. If the owner follows it first, Alt-N finishes starting the shop here."
                : null,
        };
    }

    /// <summary>
    /// Settles a kept fresh start before the program goes on without it: it is cancelled at GALBERIX's site,
    /// and where the site cannot say how it ended, whoever is at the computer is asked whether to let it
    /// go. <c>false</c> keeps the request; otherwise the returned action forgets it once the caller has
    /// gone on.
    /// </summary>
    private async Task<(bool GoOn, Action? CommitWhenGoing)> KeptFreshStartSettledAsync(string title, string doing)
    {
        if (_s.Restore is not DatabaseRestore restore
            || restore.FreshStartKept is not { } kept
            || _s.ShopSite is not { } site)
            return (true, null);

        (FreshStartState? state, string? notAsked) = await AskKeptAsync(restore, site, kept, cancel: true);
        // A superseded request needs nothing settled: the newer request is what counts, so the
        // caller goes on.
        if (state?.Status == FreshStartStatus.Superseded)
            return (true, null);

        string askedAt = Dated(kept.AskedAt);
        string ends = Dated(kept.Asked.ExpiresAt);
        string? ask = null;
        string why;
        switch (state?.Standing)
        {
            case FreshStartStanding.Confirmed:
                why = "The owner has followed the link to start this shop fresh: GALBERIX's site took every other register of the company out of use. "
                    + "Alt-N finishes starting the shop on this computer, and is the way on.";
                ask = why + " Only if Alt-N cannot finish it (it says why): " + doing
                    + " leaves the company with no register in use until one is set up again. Go on without finishing the fresh start?";
                break;
            case FreshStartStanding.NotKnown when state!.Status is FreshStartStatus.Gone:
                why = "GALBERIX's site no longer holds the fresh start asked for at " + askedAt
                    + " (it keeps one about a week), and lists no other register of the company: it is not known whether the owner followed the link. If the owner did, every other register is out of use already.";
                ask = why + " Ask the owner. " + Capital(doing)
                    + " leaves nothing on this computer that knows of that fresh start. Go on only if the owner did not follow the link. Go on?";
                break;
            case FreshStartStanding.OverUnchanged or FreshStartStanding.NotKnown:
                why = NotStartedWords(state, kept.Asked.ExpiresAt);
                break;
            default:
                if (kept.AnswerLost)
                {
                    why = $"GALBERIX's site was sent the owner's code at {askedAt} and its answer never arrived. If it took the code, it emailed the owner a link that " +
                        $"works until {ends}: followed, it takes every other register of the company out of use.";
                    ask = why + " " + Capital(doing)
                        + " leaves nothing on this computer that knows of that link. Ask the owner not to follow it - or press N, then Alt-N, which replaces it with one this computer can cancel. Go on only if the link will not be followed. Go on?";
                }
                else if (kept.PastFollowing(_s.Clock.Now))
                {
                    why = $"It is not known whether the owner followed the link for the fresh start asked for at {askedAt} before it stopped working at {ends}: " +
                        $"GALBERIX's site cannot be reached ({notAsked}). If the owner did, every other register of the company is out of use.";
                    ask = why + " Ask the owner. " + Capital(doing)
                        + " leaves nothing on this computer that knows of that fresh start. Go on only if the owner did not follow the link. Go on?";
                }
                else
                {
                    why = $"A fresh start for this shop was asked for from this computer, and GALBERIX's site could not be reached to cancel it ({notAsked}). The link in the " +
                        $"owner's email works until {ends}: followed, it takes the shop's other registers out of use. Nothing was changed here. " +
                        $"Try again once GALBERIX's site can be reached; after {Dated(kept.Asked.ExpiresAt + FreshStartKept.PastFollowingAfter)} this computer asks whether to go on without knowing.";
                }
                break;
        }
        // Only the cases that set ask offer to go on; the others, such as a request still waiting
        // with the site out of reach, only explain and keep the request.
        bool goOn = ask is not null && await _s.Dialogs.ShowAsync(new ConfirmViewModel(title, ask, "Go on"));
        // The request is forgotten only through the returned action, once the caller has gone on;
        // a warning cancelled after this point leaves the request kept.
        if (goOn) return (true, () =>
        {
            _s.RecordSecurity($"Start this shop fresh: the request asked for at {askedAt} was let go by whoever is at the computer, " +
                $"without GALBERIX's site's word that it is over ({why})");
            restore.ForgetFreshStart(kept.Asked.RequestId);
            Refresh();
        });
        Status = why;
        if (ask is null) await _s.Dialogs.ShowAsync(new MessageViewModel(title, why));
        Refresh();
        return (false, null);
    }

    private async Task StartFreshOnceAsync()
    {
        if (!OffersFreshStart || _s.Restore is not DatabaseRestore restore || _s.ShopSite is not { } site)
            return;

        FreshStartKept? kept = restore.FreshStartKept;
        FreshStartState? stands = null;
        // A request whose answer never arrived cannot be waited on: it is asked again.
        if (kept is { AnswerLost: true }) kept = null;
        if (kept is not null)
        {
            (stands, string? notAsked) = await AskKeptAsync(restore, site, kept, cancel: false);
            // Unknown means the site no longer holds the request and its list did not settle it,
            // so this run starts over as a new request.
            if (stands is { Status: FreshStartStatus.Gone })
            {
                kept = null;
                stands = null;
            }
            else if (stands is null || stands.Status is not (FreshStartStatus.Pending or FreshStartStatus.Done or FreshStartStatus.Superseded))
            {
                Status = stands is null
                    ? $"GALBERIX's site could not be asked how the fresh start asked for at {Dated(kept.AskedAt)} stands ({notAsked}). Nothing was changed. Alt-N tries again."
                    : NotStartedWords(stands, kept.Asked.ExpiresAt);
                await _s.Dialogs.ShowAsync(new MessageViewModel(StartFreshTitle, Status));
                return;
            }
            else if (stands.Status == FreshStartStatus.Superseded)
            {
                kept = null;
                stands = null;
            }
        }

        if (Facts is null)
        {
            try
            {
                Facts = await site.ShopFactsAsync();
                FactsLines = Facts.Lines(_s.Clock.Now);
            }
            catch (BackupDestinationException failure)
            {
                Status = "GALBERIX's site could not be asked about the shop (" + failure.Message + "). Nothing was changed. Alt-N tries again.";
                await _s.Dialogs.ShowAsync(new MessageViewModel(StartFreshTitle, Status));
                return;
            }
        }
        if (Facts is not { } facts) return;
        // With no kept request, a new fresh start is asked only when restore is offered and the
        // site holds no backup; otherwise a backup exists or another way is open.
        if (kept is null && (!OffersRestore || facts.Backup is not null))
        {
            if (restore.FreshStartKept is not null)
            {
                Status = "Alt-N cannot ask GALBERIX's site to start the shop fresh just now: "
                    + (facts.Backup is not null
                        ? "GALBERIX's site holds a backup of the shop, so it is restored instead (Alt-B)."
                        : PeerOnline
                            ? "another register of the shop is online, and this computer joins it (F5)."
                            : "this computer is not waiting to be added with no number.")
                    + " What is kept of the earlier fresh start stays until it is known how it ended.";
                _keptSaid = null;
                await _s.Dialogs.ShowAsync(new MessageViewModel(StartFreshTitle, Status));
            }
            return;
        }

        // The next number is HighestNumber + 1, so 999,999 or above, and negatives, would give a
        // number that cannot be right; nothing is changed then.
        if (facts.HighestNumber is < 0 or >= RegisterNumbering.HighestNumber)
        {
            Status = SiteNumbersNotRight(facts.HighestNumber);
            await _s.Dialogs.ShowAsync(new MessageViewModel(StartFreshTitle, Status));
            Refresh();
            return;
        }

        string others = facts.Registers.Count == 0
            ? "GALBERIX's site lists no other register of the company."
            : "Every other register of the company is taken out of use on GALBERIX's site: "
                + string.Join(", ", facts.Registers.Select(r => r.Label))
                + ". If one of them comes back, it must be reset and added again - its records never join this shop.";
        string askedAt = kept is not null ? Dated(kept.AskedAt) : string.Empty;
        string ends = kept is not null ? Dated(kept.Asked.ExpiresAt) : string.Empty;
        string question = stands?.Standing switch
        {
            FreshStartStanding.Waiting =>
                $"A fresh start asked for at {askedAt} is still waiting for the owner to follow the link GALBERIX's site emailed them (it works "
                + $"until {ends}). This goes on with it: the shop starts again on this computer, empty, under the same company on GALBERIX's site. {others} "
                + "You set up the store and its first admin next, then this computer waits for the owner; the code is not asked for again. Go on?",
            FreshStartStanding.Confirmed =>
                "The owner has already followed the link for the fresh start asked for at " + askedAt
                + ": GALBERIX's site took every other register of the company out of use. This finishes it: the shop starts again on this computer, empty - no vendors, no sales, no settings - under the same company on GALBERIX's site. "
                + "You set up the store and its first admin next; the owner's code and email are not asked for again. Go on?",
            _ =>
                "GALBERIX holds no backup of this shop. This starts the shop again on this computer, empty - no vendors, no sales, no settings - under the same company on GALBERIX's site. "
                + others
                + " Only do this when every old register is gone for good and there is nothing to restore. You set up the store and its first admin next, then the owner's authenticator code, and then the owner confirms it from the link GALBERIX's site emails them. Start fresh?",
        };
        if (!await _s.Dialogs.ShowAsync(new ConfirmViewModel(StartFreshTitle, question, "Start fresh")))
            return;

        NewShop? shop = await SetupFlow.AskNewShopAsync(_s.Dialogs, _s.Pins.Iterations, null, null);
        if (shop is null) return;

        // The first key is zeroed in finally whatever happens, including a cancelled dialog or a
        // throw.
        byte[] firstKey = SetupFlow.NewFirstKey();
        try
        {
            await StartFreshKeptAsync(restore, site, facts, shop, firstKey, kept?.Asked, stands);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(firstKey);
        }
    }

    /// <summary>The office printer set up in Settings, for printing the recovery key; <see langword="null"/> without one.</summary>
    private SetupPrinter? OfficePrinter()
    {
        var printer = _s.Settings.Devices.ReportPrinter;
        if (printer is not { IsSetUp: true }) return null;
        return new SetupPrinter(
            string.IsNullOrWhiteSpace(printer.PrinterName) ? "the office printer" : printer.PrinterName,
            "the office printer chosen in Settings",
            document => _s.Devices.ReportPrinter.PrintAsync(document));
    }

    /// <summary>
    /// The fresh start itself: keeps the recovery key, asks GALBERIX's site with the owner's authenticator code
    /// (unless a request is resumed), waits for the owner to follow the emailed link, then starts the
    /// shop on this computer with the next free register number.
    /// </summary>
    private async Task StartFreshKeptAsync(DatabaseRestore restore, IShopSite site, ShopFacts facts, NewShop shop,
        byte[] firstKey, FreshStartAsked? resumed, FreshStartState? stands)
    {
        if (await SetupFlow.KeepRecoveryKeyAsync(_s.Dialogs, firstKey, shop.StoreName.Trim(), shop.AdminName.Trim(),
                OfficePrinter(), () => _s.Clock.Now, null, false) is not { } recoveryKey)
            return;

        FreshStartAsked? asked = resumed;
        // A resumed request does not ask for the owner's code again: the kept request is the one
        // waited on.
        if (resumed is not null) restore.ResumeFreshStart();
        // Loops only on a wrong authenticator code; every other refusal or failure returns.
        while (asked is null)
        {
            var code = new PromptViewModel(StartFreshTitle,
                "The 6-digit code from the owner's authenticator app (the one for GALBERIX's site):", string.Empty,
                text => text.Count(char.IsDigit) != 6 || !text.All(c => char.IsDigit(c) || char.IsWhiteSpace(c))
                    ? "Type the 6 digits the app shows."
                    : null,
                null, false, null, null);
            if (!await _s.Dialogs.ShowAsync(code)) return;

            try
            {
                asked = await site.StartFreshAsync(code.Text);
                // Kept as soon as the site answers, so the request survives the wait being closed
                // or the program ending.
                restore.KeepFreshStart(asked);
            }
            catch (CompanyKeyRefusedException refused) when (refused.Refusal == CompanyKeyRefusal.WrongCode)
            {
                await _s.Dialogs.ShowAsync(new MessageViewModel(StartFreshTitle, refused.Message));
            }
            catch (StartFreshRefusedException refused)
            {
                Status = "GALBERIX's site did not start the shop fresh: " + refused.Message;
                await _s.Dialogs.ShowAsync(new MessageViewModel(StartFreshTitle, "Nothing was changed. " + refused.Message));
                Refresh();
                return;
            }
            catch (CompanyKeyRefusedException refused)
            {
                await _s.Dialogs.ShowAsync(new MessageViewModel(StartFreshTitle, "Nothing was changed: " + refused.Message));
                return;
            }
            catch (BackupDestinationException failure) when (failure.Answered && !failure.Retryable)
            {
                await _s.Dialogs.ShowAsync(new MessageViewModel(StartFreshTitle, "Nothing was changed: " + failure.Message));
                return;
            }
            catch (BackupDestinationException failure)
            {
                // With no answer the site may still have taken the code and emailed the link, so
                // an unanswered request is kept with its own end time; later asks treat it as
                // AnswerLost.
                FreshStartAsked unanswered = FreshStartKept.Unanswered(_s.Clock.Now);
                restore.KeepFreshStart(unanswered);
                Status = $"GALBERIX's site did not answer ({failure.Message}), so nothing was changed here. If it did take the code, it has emailed the owner a link that works "
                    + $"until {Clock(unanswered.ExpiresAt)}: Alt-N asks again, which replaces that link with one this computer can wait for or cancel.";
                _keptSaid = null;
                _s.RecordSecurity("Start this shop fresh: " + Status);
                await _s.Dialogs.ShowAsync(new MessageViewModel(StartFreshTitle, Status));
                Refresh();
                return;
            }
        }

        // An earlier Taken answer means the other registers are already out of use, so there is no
        // waiting for the owner again.
        FreshStartState? outcome = stands is { Standing: FreshStartStanding.Confirmed } ? stands : null;
        if (outcome is null)
        {
            var wait = new FreshStartWaitViewModel(site, asked, FreshStartDelay);
            wait.Begin();
            await _s.Dialogs.ShowAsync(wait);
            outcome = await wait.FinishAsync();
        }

        string? gone = null;
        if (outcome is { Status: FreshStartStatus.Gone } && restore.FreshStartKept is { } keptNow)
        {
            (bool? decided, string? notAsked) = await NotFollowedByTheFactsAsync(restore, site, keptNow);
            if (decided is true)
                outcome = new FreshStartState(FreshStartStatus.Expired, null, null);
            else if (decided is null)
                gone = "GALBERIX's site no longer holds that request, and could not be asked which registers it lists (" + notAsked
                    + "): it is not known whether the owner followed the link. This computer keeps the request and asks again.";
        }

        if (outcome?.Retired is not { } done)
        {
            switch (outcome?.Standing)
            {
                // Waiting or no answer: the wait was left, so the request is stopped, and later
                // looks ask the site to cancel it.
                case null or FreshStartStanding.Waiting:
                    restore.StopFreshStart();
                    break;
                case FreshStartStanding.OverUnchanged when outcome!.Status is FreshStartStatus.Superseded:
                    restore.ForgetFreshStart(null);
                    break;
            }
            string notDone = gone ?? NotStartedWords(outcome, asked.ExpiresAt);
            Status = "GALBERIX's site did not start the shop fresh: " + notDone;
            _keptSaid = null;
            _s.RecordSecurity("Start this shop fresh: not done. " + notDone);
            await _s.Dialogs.ShowAsync(new MessageViewModel(StartFreshTitle, notDone));
            Refresh();
            return;
        }

        // The new number is one above the highest of the site's number, any number the hold gave,
        // and the numbers just retired: highest 3, hold 4, retired 2 and 5 gives 6.
        int register = Math.Max(
            Math.Max(facts.HighestNumber, restore.Hold?.NewNumber ?? 0),
            done.Retired.Select(r => r.Number ?? 0).DefaultIfEmpty(0).Max()) + 1;
        // Past 999,999 the numbers cannot be right; the shown highest is register - 1, the value
        // that was too high.
        if (register > RegisterNumbering.HighestNumber)
        {
            Status = SiteNumbersNotRight(register - 1);
            await _s.Dialogs.ShowAsync(new MessageViewModel(StartFreshTitle, Status));
            Refresh();
            return;
        }

        ICompanyKeyLocks? locks = site as ICompanyKeyLocks;
        byte[]? dataKey = null;
        string? locked = null;
        string said;
        try
        {
            try
            {
                // The data key is only copied out when the site can lock it for the owner; the
                // copy is zeroed in the finally below.
                said = restore.StartFreshOnJoin(shop, register, _s.Secrets.Wrapper, _s.Settings.Devices,
                    locks is null ? null : new Action<byte[]>(made => dataKey = (byte[])made.Clone()),
                    firstKey, true);
                // Forgotten only once the shop started, so a failure leaves the request kept and
                // Alt-N goes on with it without the code.
                restore.ForgetFreshStart(null);
            }
            catch (Exception failure) when (failure is InvalidOperationException or IOException or CryptographicException)
            {
                Status = "GALBERIX's site took the other registers out of use, but the shop could not be started here: " + failure.Message
                    + " Alt-N tries again - it does not ask for the owner's code or email again.";
                _s.RecordSecurity("Start this shop fresh: " + Status);
                await _s.Dialogs.ShowAsync(new MessageViewModel(StartFreshTitle, Status));
                Refresh();
                return;
            }
            if (locks is not null && dataKey is not null)
                locked = await SetupFlow.LockForOwnerAsync(_s.Dialogs, locks, dataKey, null);
        }
        finally
        {
            if (dataKey is not null) CryptographicOperations.ZeroMemory(dataKey);
        }

        string retiredNote = done.Retired.Count == 0 ? string.Empty
            : " Taken out of use on GALBERIX's site: " + string.Join(", ", done.Retired.Select(r => r.Label)) + ".";
        _s.RecordSecurity(said + retiredNote + " " + recoveryKey.Item2 + (locked is null ? string.Empty : " " + locked));
        Status = said;
        Released?.Invoke(this, EventArgs.Empty);
        Refresh();
    }

    /// <summary>
    /// Activates this restored computer on GALBERIX's site: the owner adds it there and chooses the register
    /// it replaces.
    /// </summary>
    private async Task ActivateAsync()
    {
        if (_s.SiteActivation is not { } site || !NeedsLicence)
            return;

        var screen = new ActivationViewModel(site, ActivationKind.ReplaceRegister, _s.RegisterKey,
            () => _s.Clock.Now, errors: _s.Errors);
        screen.Begin();
        // A screen that failed in Begin is not shown; Running is awaited either way so its work
        // has ended before its outcome is read.
        bool accepted = screen.Failure is null && await _s.Dialogs.ShowAsync(screen).ConfigureAwait(true);
        await screen.Running.ConfigureAwait(true);
        if (!accepted || screen.Activated is not { Grant: { } grant })
        {
            Status = screen.Failure is { } setupFailure
                ? "This computer could not be activated: " + setupFailure.Message
                : ActivateFirst;
            Refresh();
            return;
        }

        (bool took, string said) = _s.Licence.TakeActivation(grant);
        if (took)
        {
            _s.KeepActivation?.Invoke(screen.Activated);
            _s.RecordSecurity("This computer was activated on GALBERIX's site from its hold screen: " + screen.Activated.Describe());
        }
        // Taking the activation may be refused; then only its message is shown.
        Status = took ? said + " F5 asks the other register to add it." : said;
        Refresh();
    }
}
