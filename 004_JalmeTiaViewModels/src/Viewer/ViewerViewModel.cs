/*
 * Shows what a register that cannot sell may still do, and why it cannot. The cause comes from the
 * shared services' Standing; from it the Offers properties decide which recovery keys apply, and
 * Build turns them, together with keys borrowed from the sale view model, into the rail. Refresh
 * compares a signature of everything the keys depend on with the one recorded at the last Build,
 * rebuilds only on a difference, and re-raises the change notifications for the computed
 * properties and commands. When the cause is a version behind, Refresh also starts one update
 * check for it, and that check calls Refresh again when it ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Site;
using JalmeTia.Data.Site;
using JalmeTia.Data.Update;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Updates;
using JalmeTia.ViewModels.Sale;
using JalmeTia.ViewModels.Setup;

namespace JalmeTia.ViewModels.Viewer;

/// <summary>
/// The sale screen for a register that cannot sell (docs/viewer-register.md).
///
/// ItemEntryViewModel, SaleCompletionService and SaleService are never referenced, and no
/// screen that edits an item or a type is offered. Every report is offered: all of them open
/// and print, and a report that would change anything is refused on a viewer with its reason
/// shown, not hidden.
/// </summary>
public sealed partial class ViewerViewModel : ObservableObject
{
    public const string Heading = "Viewing only - this register can't sell";

    private readonly SaleViewModel _sale;
    private readonly RegisterServices _s;
    /// <summary>
    /// The signature recorded by the last Build; Refresh compares a fresh Signature with it,
    /// element by element, to decide whether Keys must be rebuilt.
    /// </summary>
    private (ViewerReason? Reason, bool Checkin, bool Activate, bool SetAside, bool JoinAgain, bool GiftCards, string? Release) _built;
    /// <summary>
    /// True while CheckInAsync or ActivateAsync runs; all three CanExecute predicates read it, so
    /// each of those keys is disabled until the running one ends.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The last VersionBehind a lookup was started for, compared with ==; it keeps the Refresh that
    /// LookAsync makes on completion from starting the same check again.
    /// </summary>
    private VersionBehind? _lookedFor;

    public ViewerViewModel(SaleViewModel sale)
    {
        ArgumentNullException.ThrowIfNull(sale);
        _sale = sale;
        // The services belong to the sale view model, so standing, licence, updates and dialogs
        // here are the same objects the sale screen uses.
        _s = sale.Services;
        // The predicates read the Offers properties when they are evaluated, not when the command
        // is built, so they stay correct only as long as Refresh calls NotifyCanExecuteChanged
        // after a change.
        CheckInCommand = new AsyncRelayCommand(CheckInAsync,
            () => OffersCheckIn && !_busy && !sale.SignInRequired);
        ActivateCommand = new AsyncRelayCommand(ActivateAsync,
            () => OffersActivation && !_busy && !sale.SignInRequired);
        SetAsideCommand = new AsyncRelayCommand(SetAsideAsync,
            () => OffersSetAside && !_busy && !sale.SignInRequired);
        // Build also records _built, so the first Refresh rebuilds nothing unless the standing or
        // settings changed after construction.
        Keys = Build();
    }

    /// <summary>Why, or null where this register may sell.</summary>
    public ViewerCause? Cause => _s.Standing.Current;

    /// <summary>The banner above the rail: what cannot be done and when it ends.</summary>
    public string Banner => Cause is { } cause
        ? (cause.Describe() + " " + WayBack(cause)).TrimEnd()
        : string.Empty;

    [ObservableProperty]
    public partial string Status { get; private set; } = string.Empty;

    public IAsyncRelayCommand CheckInCommand { get; }
    public IAsyncRelayCommand ActivateCommand { get; }
    public IAsyncRelayCommand SetAsideCommand { get; }

    /// <summary>
    /// Under Ctrl-J the recovery set-aside (docs/site-licence.md, "Unsold data is set aside, never
    /// thrown away"): data that never activated on the vendor's site, and so has never sold on
    /// this register.
    /// </summary>
    public bool OffersSetAside =>
        Cause is { Reason: ViewerReason.NoLicence } cause && cause.Lapse is { } lapse
        && !lapse.Activated && _s.Restore is not null;

    /// <summary>F5: check in now (only where a check-in can fix it).</summary>
    public bool OffersCheckIn =>
        Cause is { } cause && cause.Lapse is { CheckInMayFix: true } && _s.CheckIn is not null;

    /// <summary>
    /// Alt-A: this register is activated from its viewer, where a check-in cannot fix what
    /// keeps it from selling.
    /// </summary>
    public bool OffersActivation =>
        Cause is { Reason: ViewerReason.NoLicence } cause && cause.Lapse is { Activated: true, CheckInMayFix: false }
        && _s.SiteActivation is not null;

    /// <summary>Where this register was removed from the shop: the keys to join again or start over.</summary>
    public bool OffersJoinAgain =>
        Cause is { IsRemoval: true } && _s.Restore is not null;

    /// <summary>Where the company's update is not for this register: what to do instead.</summary>
    public string UpdateWay(VersionBehind behind)
    {
        // The label uses the invariant culture, so a register number such as 2 always reads
        // "Register 2".
        ArgumentNullException.ThrowIfNull(behind);
        string register = "Register " + behind.Register.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // When a downloaded release is at least the other register's version, the Alt-U key from
        // the update already is the way back, so nothing more is said; for example, with 4.2 ready
        // and 4.1 behind, the comparison gives a non-negative result and this returns an empty
        // string.
        if (_sale.Update.Ready is { } have
            && JalmeTia.Core.ProgramVersion.CompareReleases(have.Version, behind.Theirs) >= 0) return string.Empty;
        // With no update desk, this register never fetches a release, so the only advice is to
        // install it by hand.
        if (_s.Updates is null)
            return $"This register doesn't update by itself: install {behind.Theirs} on this computer the way "
                + $"{register} got it, or call Brightline.";
        // A fetch already under way for a release at least as new as theirs: LookAsync's Refresh,
        // once it is ready, brings the Alt-U key.
        if (_s.Updates.State.PendingVersion is { } fetching
            && JalmeTia.Core.ProgramVersion.CompareReleases(fetching, behind.Theirs) >= 0)
            return $"Brightline's site offers {fetching}: it is being fetched, and Alt-U appears here once it is ready.";
        // A null LastCheck means no check has ended yet; Reached false means the site gave no
        // answer; any other result means the site answered without offering that release.
        return _s.Updates.LastCheck switch
        {
            null => $"Looking on Brightline's site for {behind.Theirs}...",
            { Reached: false } failed =>
                $"Brightline's site couldn't be reached to fetch {behind.Theirs} ({failed.Message}). It tries again by itself; "
                + $"or install {behind.Theirs} on this computer the way {register} got it.",
            _ =>
                $"Brightline's site doesn't offer {behind.Theirs} - {register} may run a test build. Install {behind.Theirs} on this computer the way "
                + $"{register} got it, or call Brightline.",
        };
    }

    /// <summary>This screen's keys: only what a register that can't sell may still do.</summary>
    public IReadOnlyList<RailAction> Keys { get; private set; }

    /// <summary>The keys shown on the rail.</summary>
    public IEnumerable<RailAction> Buttons => Keys.Where(k => k.ShowOnRail);

    /// <summary>
    /// Rebuilds the keys when what they depend on has changed, and looks for a release this
    /// register is behind.
    /// </summary>
    public void Refresh()
    {
        (ViewerReason? reason, bool checkin, bool activate, bool setAside, bool joinAgain,
            bool giftCards, string? update) = Signature();
        (ViewerReason? reason, bool checkin, bool activate, bool setAside, bool joinAgain,
            bool giftCards, string? update) built = _built;
        // A rebuild replaces Keys with a new array, so skipping it when nothing changed keeps the
        // rail's bindings from being reset on every refresh.
        if (reason != built.reason || checkin != built.checkin || activate != built.activate
            || setAside != built.setAside || joinAgain != built.joinAgain
            || giftCards != built.giftCards || update != built.update)
        {
            Keys = Build();
            OnPropertyChanged(nameof(Keys));
            OnPropertyChanged(nameof(Buttons));
        }
        // It runs on every refresh, even without a rebuild, because a VersionBehind can appear in
        // the standing without changing the reason or any offer.
        LookForRelease();
        // Cause and Banner are computed with no backing field, so they are announced on each
        // refresh rather than only when Keys change.
        OnPropertyChanged(nameof(Cause));
        OnPropertyChanged(nameof(Banner));
        // The predicates depend on _busy, the offers and sign-in, none of which raises its own
        // change, so every refresh must re-evaluate all three.
        CheckInCommand.NotifyCanExecuteChanged();
        ActivateCommand.NotifyCanExecuteChanged();
        SetAsideCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The gift-card setting and the ready version are included because Build shows Ctrl+G and the
    /// update key only when these are set; a change to either must rebuild the rail.
    /// </summary>
    private (ViewerReason? Reason, bool Checkin, bool Activate, bool SetAside, bool JoinAgain, bool GiftCards, string? Release) Signature() =>
        (Cause?.Reason, OffersCheckIn, OffersActivation, OffersSetAside, OffersJoinAgain,
            _s.Settings.Store.GiftCards.On,
            _sale.Update.Ready?.Version);

    private RailAction[] Build()
    {
        // The signature is taken before the keys are built, so it describes the same state the
        // returned array shows.
        _built = Signature();
        return
        [
            // The one way off this screen once a release has been downloaded and passed its
            // check (Alt-U).
            .. (_sale.Update.Key is { } updateKey ? new[] { updateKey } : Array.Empty<RailAction>()),
            new RailAction("F1", "Help", _sale.HelpCommand) { Help = "This screen's keys: what this register can still do, and why it can't sell." },
            new RailAction("F3", "Lookup", _sale.ViewerLookupCommand) { Help = "Looks up vendors, item types and customers, to look at - it adds and changes nobody." },
            // Only where a check-in can resolve what made this register Viewing.
            .. (OffersCheckIn
                ? new[] { new RailAction("F5", "Check in now", CheckInCommand, RailTone.Primary)
                          { Help = "Checks in with Brightline's site now, and says what it answered. It sells again the moment a check-in brings a licence." } }
                : Array.Empty<RailAction>()),
            .. (OffersActivation
                ? new[] { new RailAction("Alt+A", "Activate this register", ActivateCommand, RailTone.Primary)
                          { Help = "Sets this register up on Brightline's site: a code to type there, and the owner adds it. It sells again once that is done." } }
                : Array.Empty<RailAction>()),
            new RailAction("Ctrl+E", "Find a past sale", _sale.FindSaleCommand)
                { Help = "Finds a completed sale to look at it or print its receipt again (F7 there). Nothing is returned or corrected here." },
            new RailAction("F11", "Reports", _sale.ReportsCommand)
                { Help = "Every report opens and prints; what would change anything is greyed, with why." },
            .. (_s.Settings.Store.GiftCards.On
                ? new[] { new RailAction("Ctrl+G", "Gift card balance", _sale.GiftCardBalanceCommand)
                          { Help = "Scan or type a gift card's code to see what it holds; F7 there prints a balance slip for the customer." } }
                : Array.Empty<RailAction>()),
            new RailAction("Alt+F5", "Store search", _sale.StoreSearchCommand)
                { Help = "Finds any past sale on either register - by words from the item (a guess is fine), an amount, the invoice number, dates, the vendor, the type, how it was paid or the card's last four - to look at, print again or take a return from." },
            new RailAction("F12", "Settings", _sale.SettingsCommand)
                { Help = "Display and accessibility, About (the version, the licence, Brightline's site), and a backup now to the folders saved (Settings > Backup, Alt-B, admin PIN). Nothing else can be changed on a register that can't sell." },
            new RailAction("Ctrl+I", "Issues", _sale.ReportIssueCommand)
                { Help = "The company's issues and ideas, to read. A new report goes from another register - or call Brightline." },
            .. (OffersJoinAgain
                ? new[] { _sale.JoinAgainKey, _sale.StartOverRemovedKey }
                : OffersSetAside
                    ? new[] { new RailAction("Ctrl+J", "Set this data aside (admin PIN)", SetAsideCommand, RailTone.Caution)
                              { Help = "This register was never activated on Brightline's site, so it has no licence. Takes a backup, sets its data aside - kept, not deleted - and the next start is the setup again: a new shop, or joining the shop, each activated on Brightline's site. Needs the admin PIN; recorded." } }
                    : Array.Empty<RailAction>()),
            .. _sale.SampleModeKeys,
            _sale.QuitKey("Closes the program."),
            // The deliberately blank key: F10 does nothing (Quit is Ctrl-Q).
            RailAction.Blank("F10") with { ShowOnRail = false, Help = "Does nothing: Quit is Ctrl-Q." },
            new RailAction("Ctrl+R", "Vendor audit", _sale.VendorAuditCommand, RailTone.Normal, false)
                { Help = "Money per vendor for a period, and what each is owed (also F11, A)." },
            .. _sale.DisplayKeys,
        ];
    }

    private void LookForRelease()
    {
        VersionBehind? behind = Cause?.Behind;
        // Nothing to look for when the cause has no VersionBehind, when this one was already
        // looked for, or when there is no update desk.
        if (behind is null || behind == _lookedFor || _s.Updates is not { } desk) return;
        // Recorded before the check starts, so a Refresh made while it is awaited does not start a
        // second one.
        _lookedFor = behind;
        // The task is discarded: this method returns at once, and LookAsync reports its outcome
        // through Refresh.
        _ = LookAsync(desk);
    }

    private async System.Threading.Tasks.Task LookAsync(IUpdateDesk desk)
    {
        // Network, I/O, cancellation and invalid-operation failures are swallowed so that the
        // update state and the screen still refresh; any other exception ends the discarded task.
        try { await desk.CheckAsync(); }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or System.IO.IOException
            or System.Threading.Tasks.TaskCanceledException or InvalidOperationException) { }
        // The sale's update state is refreshed first, so that the Refresh which follows sees a new
        // Ready version in its signature and rebuilds the rail with Alt-U.
        await _sale.Update.RefreshAsync();
        Refresh();
    }

    /// <summary>
    /// The arms are tried in order: removal and version-behind have their own text, and otherwise
    /// the first offer that applies names its key; with none, the banner is the description alone,
    /// since Banner trims the trailing space.
    /// </summary>
    private string WayBack(ViewerCause cause) => cause.Reason switch
    {
        ViewerReason.Removed => _sale.WayBackText,
        ViewerReason.VersionBehind => UpdateWay(cause.Behind!),
        _ when OffersCheckIn => "F5 checks in now.",
        _ when OffersActivation => "Alt-A starts that here.",
        _ when OffersSetAside =>
            "It was never activated on Brightline's site, so it never will sell as it is: Ctrl-J (admin PIN) sets this data aside - kept, not deleted - and the setup begins again, for a new shop or to join the shop, activated on Brightline's site.",
        _ => string.Empty,
    };

    private async System.Threading.Tasks.Task CheckInAsync()
    {
        LicenceCheckIn? checkin = _s.CheckIn;
        // Checked again because the command can run after the standing has changed since its
        // CanExecute was last evaluated.
        if (checkin is null || !OffersCheckIn) return;
        _busy = true;
        // Refresh straight after setting _busy disables the keys before the first await, so a
        // second press cannot start another check-in.
        Refresh();
        Status = "Checking in with Brightline's site...";
        try
        {
            (LicenceCheckInResult? result, bool recent) = await checkin.CheckInNowAsync();
            // recent means a check-in less than a minute ago was answered without a new call; a
            // null result means this register has no site calls at all.
            Status = recent ? "It checked in less than a minute ago. Try again in a minute."
                : result is null ? "This register makes no calls to Brightline's site."
                : Said(result);
        }
        finally
        {
            // Cleared in finally, so a check-in that throws still re-enables the keys; the
            // exception itself still reaches the command.
            _busy = false;
            Refresh();
        }
    }

    private string Said(LicenceCheckInResult result)
    {
        LicenceCheckInAnswer answer = result.Answer;
        // Only a licence that was both granted and taken counts as success; a Licensed answer
        // whose licence was not taken falls to the last arm and shows what the site said.
        return result.Taken && answer.Kind is LicenceCheckInKind.Licensed
            ? result.Said + " This register sells again."
            : answer.Kind switch
            {
                LicenceCheckInKind.OverSeats =>
                    "This shop's account pays for fewer registers than it is using. The owner can add one at brightline.example (Registers), then press F5 here.",
                LicenceCheckInKind.Revoked =>
                    "This register was taken out of use on Brightline's site. To sell on it again, the owner adds it again at brightline.example (Add a register).",
                LicenceCheckInKind.UnknownKey => "Brightline's site doesn't recognise this register. Call Brightline.",
                LicenceCheckInKind.ClockSkew =>
                    "Brightline's site says this computer's date or time is more than five minutes out. Set the date and time (Windows Settings > Time & language), then F5 again.",
                LicenceCheckInKind.Refused =>
                    "Brightline's site can't give out licences just now. Try again later; if it keeps happening, call Brightline.",
                LicenceCheckInKind.NotReached =>
                    answer.Failure is { } failure ? "Couldn't reach Brightline's site: " + failure.Explanation
                        : "Couldn't reach Brightline's site: " + answer.Message,
                _ => "Brightline's site answered, but no licence was taken: " + result.Said,
            };
    }

    private async System.Threading.Tasks.Task ActivateAsync()
    {
        IActivation? activation = _s.SiteActivation;
        if (activation is null || !OffersActivation) return;
        _busy = true;
        Refresh();
        try
        {
            // ReplaceRegister with this register's own key, so the grant is for this register
            // rather than a new one.
            var screen = new ActivationViewModel(activation, ActivationKind.ReplaceRegister, _s.RegisterKey,
                () => _s.Clock.Now, errors: _s.Errors);
            screen.Begin();
            // The dialog is not shown when Begin already failed; the && keeps accepted false and
            // Status then reports that failure.
            bool accepted = screen.Failure is null && await _s.Dialogs.ShowAsync(screen);
            // Awaited even after a cancel, so Failure and Activated hold their final values before
            // they are read.
            await screen.Running;
            if (!accepted || screen.Activated is not { Grant: { } grant } activated)
            {
                Status = screen.Failure is { } failed ? "This register could not be activated: " + failed.Message
                    : "Not activated.";
                return;
            }
            (bool taken, string said) = _s.Licence.TakeActivation(grant);
            // The activation is kept and recorded only when the licence took the grant; a refused
            // grant only shows the licence's reason.
            if (taken)
            {
                _s.KeepActivation?.Invoke(activated);
                _s.RecordSecurity("This register was activated on Brightline's site from its viewer: " + activated.Describe());
            }
            Status = taken ? said + " This register sells again." : said;
        }
        finally
        {
            _busy = false;
            Refresh();
        }
    }

    /// <summary>
    /// The recovery through this screen for a register whose data never reached paid use
    /// (docs/site-licence.md). The register's data is set aside, never erased; the program
    /// closes, and the next start is the setup again - a new shop, or joining the shop,
    /// activated on the vendor's site rather than here.
    /// </summary>
    private async System.Threading.Tasks.Task SetAsideAsync()
    {
        IRegisterRestore? restore = _s.Restore;
        // Checked again for the same reason as in CheckInAsync: the offer may have lapsed since
        // the key was enabled.
        if (restore is null || !OffersSetAside) return;
        var confirm = new ConfirmViewModel(
            $"Set this data aside (Ctrl-J)",
            Banner + " A backup is taken first, into the backups folder beside its data, and its "
                + "data is set aside, not deleted. The program closes; start it again and set "
                + "this computer up: a new shop, or joining the shop - each activated on Brightline's "
                + "site, where the owner adds it. Set this data aside?",
            "Set it aside", destructive: false, noLabel: "No");
        // The confirmation comes before the PIN, so a No never asks for authorization.
        if (!await _s.Dialogs.ShowAsync(confirm)) return;
        AuthorizationResult approval = await _s.Authorization.RequireAsync(Permission.DeactivateTerminal,
            "Set this register's data aside");
        if (!approval.Granted) return;
        string done;
        // Only these three failure types are turned into a status; any other exception leaves this
        // method with nothing recorded and no event raised.
        try { done = restore.SetDataAside(approval.Operator); }
        catch (Exception ex) when (ex is InvalidOperationException or System.IO.IOException or UnauthorizedAccessException)
        {
            Status = "Nothing was set aside: " + ex.Message;
            return;
        }
        // The security record notes when the admin PIN was entered, as opposed to approval without
        // one.
        _s.RecordSecurity(done + (approval.AdminPinEntered ? " (admin PIN)" : string.Empty));
        Status = done;
        // Raised only after SetDataAside returned, so subscribers never hear of a set-aside that
        // failed.
        SetAside?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Raised after the data has been set aside.</summary>
    public event EventHandler? SetAside;
}
