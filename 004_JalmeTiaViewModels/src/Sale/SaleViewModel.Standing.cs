using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Core.Store;
using JalmeTia.Core.Sync;
using JalmeTia.Core.Tax;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Security;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Updates;
using JalmeTia.ViewModels.Viewer;

namespace JalmeTia.ViewModels.Sale;

/// <summary>
/// The point-of-sale screen: signing in, the read-only and taken-out-of-use notices with their ways
/// back, training and sample data, the lock screen and the entry line.
/// </summary>
public sealed partial class SaleViewModel : ObservableObject
{
    /// <summary>On a register taken out of use, the two choices the landing page offers. Join again before Start over, as everywhere this pair appears.</summary>
    public IReadOnlyList<Infrastructure.RailAction> LandingWaysBack =>
        IsRemoved && _s.Restore is not null ? [JoinAgainKey, StartOverRemovedKey] : [];

    /// <summary>The store's name, for the sign-in note.</summary>
    public string SignInStoreName => _s.Settings.Store.StoreName;

    /// <summary>What is waiting for the next sign-in: the running sale, if there is one.</summary>
    public string SignInSaleWaiting => IsSignInWaiting && !_invoice.IsEmpty
        ? $"A sale of {TotalText} ({ItemCountText}) is waiting for whoever signs in next: ring it up (F9), save it (Alt-F2) or clear it (F8)."
        : string.Empty;

    /// <summary>
    /// Why this register cannot sell now, with the way back when another computer replaced it.
    /// </summary>
    public string SignInCannotSell
    {
        get
        {
            ViewerCause? cause = _s.Standing.Current;
            if (cause is null) return string.Empty;
            // The way back is added here only for a replaced register; ReadOnlyText adds it for
            // any removal.
            string preamble = cause.Removal is { WasReplaced: true } && _s.Restore is not null ? WayBackText : string.Empty;
            // The space is added only when there is a way back, so a plain cause reads without a
            // trailing space.
            return cause.Describe() + (preamble.Length == 0 ? string.Empty : " " + preamble);
        }
    }

    /// <summary>The other reason nobody can sell now: no user may sign in at all.</summary>
    public string SignInNobodyCan => !NobodyCanSignIn ? string.Empty
        : "Nobody on the list can sign in: every user is turned off. An admin turns one back on, or cashier logins off: F12 Settings, Security.";

    /// <summary>The sign-in screen, the way it reads out loud: the store's name, where this register stands, what to press, what is waiting, and why the register cannot sell now.</summary>
    public string SignInSpoken => string.Join(" ",
        new[] { SignInStoreName + ", " + StationLine + ". Nobody is signed in.", SignInHowTo, SignInSaleWaiting, SignInCannotSell, SignInNobodyCan }.Where(t => t.Length > 0));

    /// <summary>Whether the register is read only right now.</summary>
    public bool IsReadOnly => _s.Standing.IsReadOnly;

    /// <summary>Whether this register has been taken out of use.</summary>
    public bool IsRemoved => _s.Standing.IsRemoved;

    /// <summary>Whether the screen should show the viewer page: read only, with no sale paused and the counter clear.</summary>
    public bool IsViewer => IsReadOnly && !IsPaused && Counter == CounterStage.Clear;

    /// <summary>The viewer page shown while the register is read only.</summary>
    public ViewerViewModel Viewer { get; }

    /// <summary>Whether the normal sale screen should be shown: neither the viewer page nor the sign-in screen.</summary>
    public bool SaleScreenShown => !IsViewer && !IsSignInWaiting;

    /// <summary>Whether the viewer page is shown, with nobody waiting to sign in.</summary>
    public bool ViewerPageShown => IsViewer && !IsSignInWaiting;

    /// <summary>Whether the entry line is shown: not while payments are being taken, and only on the sale screen.</summary>
    public bool EntryShown => SaleScreenShown && !IsPaymentMode;

    /// <summary>The read-only notice, when the viewer page is not already showing it.</summary>
    public string ReadOnlyBanner => !IsViewer ? ReadOnlyText : string.Empty;

    /// <summary>The word on the screen's demo watermark.</summary>
    public string WatermarkWord => _s.TrainingMode ? "TRAINING" : "DEMO";

    /// <summary>The banner saying this is a demo run, in training or in sample mode. Empty in a normal run.</summary>
    public string DemoBanner => _s.SampleMode
        ? (_s.TrainingMode ? "DEMO - training: " : "DEMO - sample mode: ") + "made-up data, nothing is kept and nothing is real. Numbers start with D, and every receipt, report and email says DEMO. Nothing is synced, sent to GALBERIX or emailed for real."
        : string.Empty;

    /// <summary>Whether the devices are shown: not on the viewer page.</summary>
    public bool DevicesShown => !IsViewer;

    /// <summary>The notice: the current cause's wording, with the way back when the register was taken out of use, and an empty string when nothing has gone wrong.</summary>
    public string ReadOnlyText => _s.Standing.Current is { } cause
        ? (cause.Describe() + " " + (cause.IsRemoval ? WayBackText : string.Empty)).TrimEnd()
        : string.Empty;

    /// <summary>The notice is a problem the cashier needs to see, so it is drawn in the colour meaning one.</summary>
    public StatusTone ReadOnlyTone => StatusTone.Problem;

    /// <summary>How to sell on this computer again: nothing when there is no backup to go back to; the replacement's words when another computer replaced this one (<see cref="ReplacedWayBack"/>); otherwise one set of words when another register is in use and another when this computer would be the only one.</summary>
    public string WayBackText => _s.Restore is null
        ? string.Empty
        : _s.Standing.Current?.Removal is { WasReplaced: true } removalAtHand
            ? ReplacedWayBack(removalAtHand)
            : OtherRegistersInUse
                ? "To sell on this computer again: Ctrl-J (admin PIN) to be let back in - it joins the shop again as a new computer, with a new pairing code, and another register adds it (Settings > Registers, Alt-L) or the owner approves it on GALBERIX's website - or Esc (admin PIN) to start over from the setup's choices."
                : "To sell on this computer again: Esc (admin PIN) to start over - a backup is taken first; at the setup choose Restore from a backup, then No other register (Alt-O), and activate it on GALBERIX's website again - or Ctrl-J (admin PIN) to be let back in: it joins the shop again as a new computer, with a new pairing code.";

    /// <summary>The way back for a register that another computer replaced: who replaced it and when, and the two keys that remain.</summary>
    public static string ReplacedWayBack(RegisterRemoval removal, TimeZoneInfo? zone = null)
    {
        ArgumentNullException.ThrowIfNull(removal);
        // With no name recorded, the text falls back to "another computer".
        string who = removal.ReplacedBy ?? "another computer";
        // The replacement time is shown in the given zone, or the default when null; with no time
        // known the " on ..." part is left out.
        string when = removal.ReplacedOn(zone) is { } moment ? " on " + moment : string.Empty;
        return $"It was replaced by {who}{when}: a computer set up in its place, which sells for the shop now. If this computer still works and the shop still wants it, Ctrl-J (admin PIN) sets it up again as a register of the shop - it joins as a new computer, with a new number and a new pairing code, and the owner approves that code on GALBERIX's website or another register adds it (Settings > Registers, Alt-L); it takes one of the registers the shop pays for. Or Esc (admin PIN) to start over from the setup's choices.";
    }

    /// <summary>Whether the register records show a register in use other than this one.</summary>
    private bool OtherRegistersInUse => _s.Registers.Current().InUse.Any(r => r.Station != _s.Settings.Station.RegisterNumber);

    /// <summary>Be let back in (Ctrl-J): this computer joins the shop again as a new register.</summary>
    public IAsyncRelayCommand JoinAgainCommand { get; }

    /// <summary>Starting this computer over on the setup's choices (Esc).</summary>
    public IAsyncRelayCommand StartOverRemovedCommand { get; }

    /// <summary>The Esc way back offered on a register taken out of use; its key is offered always.</summary>
    public RailAction StartOverRemovedKey => new("Esc", StartOverRemovedLabel, StartOverRemovedCommand, RailTone.Caution, true, null)
    {
        Help = "For a register that was taken out of use (it says so in red): takes a backup, sets this computer's data aside - kept, not deleted - and opens the program again on the setup's choices: a new shop, joining the shop, or restoring from a backup. Needs the admin PIN; recorded.",
    };

    /// <summary>True once this computer has been started over.</summary>
    public bool StartsAgain { get; private set; }

    /// <summary>The Ctrl-J way back, live only on a register taken out of use that has a backup to go back to.</summary>
    public RailAction JoinAgainKey => new("Ctrl+J", JoinAgainLabel, JoinAgainCommand,
        RailTone.Caution, IsRemoved && _s.Restore is not null, null)
    {
        Help = "For a register that was taken out of use (it says so in red): takes a backup, sets this computer's data aside - kept, not deleted - and opens the program again on joining the shop as a new computer, with a new pairing code: another register adds it with a new number, or the owner approves it on GALBERIX's website. Needs the admin PIN; recorded.",
    };

    /// <summary>Raised once this computer has been started over.</summary>
    public event EventHandler? StartedOver;

    public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand ViewerLookupCommand { get; }
    public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand FindSaleCommand { get; }
    public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand SampleModeCommand { get; }
    /// <summary>Set when the cashier chose training data rather than sample data.</summary>
    public bool TrainingAsked { get; private set; }
    /// <summary>Raised when the cashier asks for training or sample data.</summary>
    public event EventHandler? SampleModeRequested;


    private async Task ViewerLookupAsync()
    {
        // The viewer lookup borrows the entry line's vendor and type fields, so both are saved
        // here and restored in the finally, even when the dialog throws or is cancelled.
        string dealer = DealerCode, type = TypeCode;
        Customer customer = _invoice.Customer;
        try { await AskWhichLookupAsync(string.Empty); }
        finally
        {
            DealerCode = dealer;
            TypeCode = type;
            // The lookup dialog may have replaced the running sale's customer; it is put back only
            // when the object differs, so an untouched customer is not set again and raises
            // nothing.
            if (!ReferenceEquals(_invoice.Customer, customer)) SetCustomer(customer);
        }
    }

    private async Task SampleModeAsync()
    {
        // Switching data closes the register, so a sale with lines or a payment sheet open would
        // be lost; the cashier must finish, save or clear it first.
        if (!_invoice.IsEmpty || Payment is not null)
        {
            await _s.Dialogs.ShowAsync(new MessageViewModel("Training or sample data (Ctrl-T)",
                "Finish, save (Alt-F2) or cancel (F8) the sale on screen first."));
            FocusRequested?.Invoke(this, EntryField.Dealer);
            return;
        }
        IReadOnlyList<LookupRow> kinds =
        [
            new LookupRow("training", "1", "Training", "this shop's people and settings; made-up vendors and sales"),
            new LookupRow("sample", "2", "Sample data", "a made-up shop, to try the program"),
        ];
        LookupViewModel which = new("Training or sample data (Ctrl-T) - open which?", (string.Empty, "Open", string.Empty), _ => kinds, "");
        if (!await _s.Dialogs.ShowAsync(which)) { FocusRequested?.Invoke(this, EntryField.Dealer); return; }
        // Anything other than the "training" row, including no selection, is read as sample data.
        bool training = Equals(which.SelectedValue, "training");
        ConfirmViewModel move = training
            ? new ConfirmViewModel("Training or sample data (Ctrl-T)",
                "This closes the register and opens training: this shop's people - who sign in with their own PINs - and its settings, under a made-up store name, with made-up vendors, booths and sales. Nothing done there is kept: a user added or made an admin in training is one in training only, and it prints and pays nothing for real. Quitting it (Ctrl-Q) opens the register again. Open training?", "Open training", false)
            : new ConfirmViewModel("Training or sample data (Ctrl-T)",
                "This closes the register and opens the program on made-up sample data - vendors, booths and a few days of sales - to try it. Nothing done there is kept, and it prints and pays nothing for real. Quitting it (Ctrl-Q) opens the register again. Open sample data?", "Open sample data", false);
        if (!await _s.Dialogs.ShowAsync(move)) { FocusRequested?.Invoke(this, EntryField.Dealer); return; }
        // Set before the event is raised, so handlers of SampleModeRequested can read which kind
        // was asked for.
        TrainingAsked = training;
        _s.Log.Write("Sale", training
            ? "training asked for: the register closes and the program opens on sample data with this shop's people and settings"
            : "sample mode asked for: the register closes and the program opens on sample data");
        // Nothing is opened here; whoever handles the event closes the register and reopens the
        // program.
        SampleModeRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The register's standing changed: the licence latches if the entry line is idle, the screen reads the new standing, and a licence warning is given if one is due.</summary>
    private void StandingChanged()
    {
        // The licence latch runs first so that the notice, keys and banners refreshed next already
        // read the latched standing.
        _s.Licence.LatchIfIdle(LicenceIdle);
        ReadOnlyChanged();
        // Not awaited: the warning runs on while the standing change returns.
        WarnOfLicenceIfDueAsync();
    }

    /// <summary>What the notice reads now: the keys, the notice, the update banner, the viewer page and the payment sheet are refreshed.</summary>
    private void ReadOnlyChanged()
    {
        // ExtraKeys is rebuilt before the change notices so that ExtraButtons and RailButtons,
        // raised next, read the new keys.
        ExtraKeys = BuildExtraKeys();
        OnPropertyChanged(nameof(ExtraKeys));
        OnPropertyChanged(nameof(ExtraButtons));
        OnPropertyChanged(nameof(RailButtons));
        OnPropertyChanged(nameof(IsReadOnly));
        OnPropertyChanged(nameof(IsRemoved));
        OnPropertyChanged(nameof(ReadOnlyText));
        Update.WhyChanged();
        Viewer.Refresh();
        // Reading the health role only for its side effect; the value is thrown away, so removing
        // this line is not a no-op unless that getter does nothing on read.
        _ = _s.Health.Role;
        // An open payment sheet is told too, so it can react to the register being taken out of
        // use mid-payment.
        Payment?.RegisterRemoved();
        RefreshAll();
    }

    /// <summary>Starting this computer over (Esc), or joining the shop again as a new register (Ctrl-J): after a confirmation and an admin PIN, the data is backed up and set aside and the program is asked to run its setup steps.</summary>
    private async Task LeaveRemovedAsync(StartOverWay way)
    {
        // Both a backup to go back to and a current removal are needed; without either this
        // returns silently, matching JoinAgainKey being live only when a backup exists.
        if (_s.Restore is not { } restore || _s.Removal.Current is not { } removalAtHand) return;
        bool join = way == StartOverWay.Join;
        string title = join ? "Be let back in (Ctrl-J)" : "Start over (Esc)";
        string keep = "A backup is taken first, into the backups folder beside its data, and its data is set aside, not deleted.";
        ConfirmViewModel ask = new(title, removalAtHand.Describe() + " " +
            (join
                ? $"To be let back in, this computer joins the shop again as a new register, with a new number and a new pairing code. {keep} {NotInTheShopsRecords} The program closes and opens again on joining the shop: type an admin's PIN, then have it added on " +
                  "another register (Settings > Registers, Alt-L) with the code it shows, or approved by the owner on GALBERIX's website. " +
                  (OtherRegistersInUse ? string.Empty : "With no other register in use, Esc (start over) and a restore of that backup may be the way instead. ") +
                  "Ask to be let back in?"
                : $"This computer goes back to the first steps. {keep} {NotInTheShopsRecords} The program closes and opens again on the setup's " +
                  (OtherRegistersInUse
                      ? "choices: a new shop, joining the shop, or restoring from a backup - to join the shop again, choose Join. "
                      : "choices: a new shop, joining the shop, or restoring from a backup - with no other register, choose Restore from a backup and the backup just taken, then Alt-O to go on alone, and set it up on GALBERIX's website again (the shop's account needs a paid-for register not in use). ") +
                  "Start over?"),
            join ? JoinAgainLabel : StartOverRemovedLabel, true);
        if (!await _s.Dialogs.ShowAsync(ask)) { FocusRequested?.Invoke(this, EntryField.Dealer); return; }
        // The confirmation comes first and the admin PIN second, so a cashier who backs out is
        // never asked for a PIN.
        AuthorizationResult adminPin = await _s.Authorization.RequireAsync(Permission.DeactivateTerminal,
            join ? "Start this computer over and join the shop again as a new register" : "Start this computer over");
        if (!adminPin.Granted) { FocusRequested?.Invoke(this, EntryField.Dealer); return; }
        string saidWhat;
        // Operator is taken as non-null once Granted is true; a grant with no operator would throw
        // here, outside the catch.
        try { saidWhat = restore.StartOverAsNewRegister(adminPin.Operator!, way); }
        catch (Exception ex) when (ex is InvalidOperationException or System.IO.IOException or UnauthorizedAccessException)
        {
            await _s.Dialogs.ShowAsync(new MessageViewModel(title, ex.Message));
            FocusRequested?.Invoke(this, EntryField.Dealer);
            return;
        }
        // Recorded only after the start-over succeeded; "(admin PIN)" is added only when a PIN was
        // actually typed rather than granted some other way.
        _s.RecordSecurity(saidWhat + (adminPin.AdminPinEntered ? " (admin PIN)" : string.Empty));
        // StartsAgain is set before StartedOver is raised, so handlers see it already true.
        StartsAgain = true;
        StartedOver?.Invoke(this, EventArgs.Empty);
    }

    // The locked screen's wording.
    public string LockTitle => "Terminal locked - admin PIN needed";
    public string LockReason
    {
        get
        {
            // No lock means an empty reason, so the locked screen shows nothing until the terminal
            // is locked.
            TerminalLock? it = _s.Pins.Lock;
            return it is null ? string.Empty
                : $"Locked after {it.Reason} at {it.At.ToString("HH:mm", CultureInfo.InvariantCulture)}. " +
                  (_s.Pins.EveryAdminPinShared
                      ? PinAuthorization.NoAdminPinUnlocks(_s.Pins.ResetOffered()) + " Nothing on screen is lost."
                      : "Only the admin PIN unlocks it; nothing on screen is lost.");
        }
    }
    public IReadOnlyList<Infrastructure.RailAction> LockKeys { get; }
    public IAsyncRelayCommand UnlockCommand { get; }
    public IAsyncRelayCommand SignInCommand { get; }
    public IAsyncRelayCommand SignOutCommand { get; }

    /// <summary>Sign-in's service, or none when the authorization in place does not sign cashiers in.</summary>
    private ICashierSignIn? SignIn => _s.Authorization;

    public IRelayCommand NextLineCommand { get; }

    /// <summary>Whether the inventory number field is shown.</summary>
    public bool InventoryNumberShown => _s.Settings.Store.LineFields.IsShown(LineField.InventoryNumber);

    /// <summary>The field that follows the vendor field.</summary>
    public EntryField AfterVendor => NextEntryField(EntryField.Dealer);

    /// <summary>Whether the type field is shown.</summary>
    public bool TypeShown => _s.Settings.Store.LineFields.IsShown(LineField.Type);

    /// <summary>Whether a type must be chosen: the field is required and there are types to choose from.</summary>
    public bool TypeRequired => _s.Settings.Store.LineFields.IsRequired(LineField.Type) && ItemType.Required(_s.ItemTypes.All());

    /// <summary>The store's default type's code, or empty when there is none.</summary>
    public string DefaultTypeCode => ItemType.Default(_s.ItemTypes.All(), _s.Settings.Store.DefaultItemType)?.Code ?? string.Empty;

    /// <summary>Whether the type field is empty or still holds the default type.</summary>
    private bool TypeUntouched => TypeCode.Length == 0 || string.Equals(TypeCode, DefaultTypeCode, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the company's own field is shown.</summary>
    public bool DealerFieldShown => _s.Settings.Store.LineFields.IsShown(LineField.Dealer);

    /// <summary>The company's own field's name.</summary>
    public string DealerFieldLabel => _s.Settings.Store.LineFields.DealerName;

    public string DealerFieldHelp => "The company's own " + DealerFieldLabel + " field, kept with the line; it changes no totals or tax.";

    /// <summary>The discount's number alone, composed back with the panel's dollars-or-percent choice.</summary>
    public string DiscountEntry
    {
        // The number and the dollars-or-percent choice are kept together in DiscountText; setting
        // this rewrites the text with the panel's current choice.
        get => DiscountKind.Number(DiscountText);
        set => DiscountText = DiscountKind.Compose(value, DiscountInDollars);
    }

    /// <summary>The tax category of the line being entered, from its type.</summary>
    public string EntryTaxCategoryId => _invoice.TaxSetup.CategoryForType(string.IsNullOrWhiteSpace(EntryTypeCode) ? null : _s.ItemTypes.Find(EntryTypeCode));

    public string EntryTaxCode => _invoice.TaxSetup.Category(EntryTaxCategoryId).Name;

    public string EntryTaxText => EntryTreatment().Text;

    /// <summary>Whether the line being entered is taxed.</summary>
    public bool EntryTaxed => EntryTreatment().Reason is TaxReason.Taxable or TaxReason.OwnRate;

    /// <summary>How the line being entered is taxed: a line of one at no price when nothing parses yet.</summary>
    private (TaxReason Reason, string Text, IReadOnlyList<AppliedRate> Rates) EntryTreatment()
    {
        // Only the parsed line is used; a line that does not parse yet is taxed as one unit at 0,
        // so the tax text and EntryTaxed still have a value to show.
        InvoiceLine? line = ParseEntry().Item1;
        return _invoice.TaxSetup.Treat(EntryTaxCategoryId, line is null
            ? new TaxLineFacts(1, 0m, 0m)
            : new TaxLineFacts(line.Quantity, line.UnitPrice, line.Amount));
    }
}
