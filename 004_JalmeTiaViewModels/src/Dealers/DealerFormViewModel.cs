using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Data;
using JalmeTia.ViewModels.DealerAccounts;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Settings;
using JalmeTia.ViewModels.Sync;

namespace JalmeTia.ViewModels.Dealers;

/// <summary>One page of the vendor form.</summary>
public enum DealerFormSection { Dealer, Business, Tax }

/// <summary>
/// Adding a vendor, or seeing and changing one (DEALER-ACCOUNTS.md, "Sellers") - three pages
/// (vendor, business, tax) with their own gestures on the rail, a booth tab whose changes are
/// saved as they are made, and the vendor portal. A vendor is never deleted: Alt-A turns one off
/// (no new lines) or on, and its record stays.
/// <para>
/// The tax ID is the vendor's SSN or EIN, typed into an empty box and sealed as the vendor is
/// saved. Alt-R shows the one on file in full (admin PIN), Alt-L takes it off.
/// </para>
/// </summary>
public sealed partial class DealerFormViewModel : DialogViewModel
{
    private readonly RegisterServices _s;
    private readonly AuthorizationResult _auth;
    private readonly Dealer? _existing;
    private readonly Guid? _loadedVersion;
    private readonly ISecretProtector _secrets;
    private string? _typedTaxId;
    private bool _taxIdCleared;

    public DealerFormViewModel(RegisterServices services, AuthorizationResult auth,
        Dealer? existing = null, string suggestedCode = "", string suggestedName = "",
        ISecretProtector? secrets = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(auth);
        _s = services;
        _auth = auth;
        // An open vendor is swapped for the copy the store has loaded, and that copy's version is
        // what a save is checked against. If the store has no loaded copy, the instance passed in
        // is used and no version is kept.
        if (existing is not null && services.Dealers.Loaded(existing.Id) is (var kept, var version))
        {
            // Tax information is read from this record, so a reveal or a kept sealed number always
            // comes from the stored copy.
            existing = kept;   // the seal travels with the record, not with the instance
            _loadedVersion = version;
        }
        _existing = existing;
        // The shop's key unless the caller holds another one.
        _secrets = secrets ?? services.Secrets;
        // Code and name suggested for a new vendor are trimmed before they reach the boxes; an
        // open vendor's own values are used as they are.
        var v = existing ?? new Dealer(suggestedCode.Trim(), suggestedName.Trim());
        Code = v.Code;
        Name = v.Name;
        Active = v.Active;
        // The invariant culture with "0.##" gives at most two decimals and no thousands separator,
        // so 12.5 shows as "12.5" and 10 as "10" whatever the register's locale. A null rate shows
        // as blank, which means the company's rate.
        CommissionText = v.CommissionPercent?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";
        var offered = services.Settings.Store.DealerAccounts.VendorOptions;
        AlwaysDeductRentChoices = OptionChoices(offered.AlwaysDeductRent);
        SkipFirstMonthChoices = OptionChoices(offered.SkipFirstMonthRent);
        HoldPayoutChoices = OptionChoices(offered.HoldPayout);
        // Single requires exactly one of the three choices to match. Null, true and false each
        // appear once in OptionChoices, so a vendor without options lands on "the shop's default".
        SelectedAlwaysDeductRent = AlwaysDeductRentChoices.Single(c => c.Value == v.Options?.AlwaysDeductRent);
        SelectedSkipFirstMonth = SkipFirstMonthChoices.Single(c => c.Value == v.Options?.SkipFirstMonthRent);
        SelectedHoldPayout = HoldPayoutChoices.Single(c => c.Value == v.Options?.HoldPayout);
        // At most six lines of rate history are shown, and a new vendor has none.
        CommissionHistoryLines = existing is null
            ? []
            : [.. services.CommissionRates().For(existing.Code).Take(6).Select(c => c.Describe())];
        AddressLine1 = v.AddressLine1 ?? ""; AddressLine2 = v.AddressLine2 ?? "";
        City = v.City ?? ""; State = v.State ?? ""; Zip = v.Zip ?? "";
        Phone = v.Phone ?? ""; Email = v.Email ?? ""; Notes = v.Notes ?? "";
        var b = v.Business ?? new DealerBusiness();
        BusinessName = b.Name ?? ""; OtherNames = v.Aliases?.Text ?? "";
        BusinessAddressLine1 = b.AddressLine1 ?? ""; BusinessAddressLine2 = b.AddressLine2 ?? "";
        BusinessCity = b.City ?? ""; BusinessState = b.State ?? ""; BusinessZip = b.Zip ?? "";
        OtherPhone = b.OtherPhone ?? ""; Website = b.Website ?? "";
        var t = v.Tax ?? new DealerTaxInfo();
        // Classifications must hold exactly one entry for each value the record can carry, null
        // included, or Single throws while the form opens.
        LegalName = t.LegalName ?? ""; SelectedClassification = Classifications.Single(c => c.Value == t.Classification);
        OtherClassification = t.OtherClassification ?? "";
        // A record that keeps a kind but has no number shows "No tax ID", so the kind is not
        // offered for a number that is not there.
        SelectedTaxIdKind = TaxIdKinds.Single(k => k.Value == (t.HasTaxId ? t.TaxIdKind : null));
        W9ReceivedText = t.W9Received is { } received ? DealerSaleRow.DateText(received) : "";
        SalesTaxLicense = t.SalesTaxLicense ?? "";
        ExemptFrom1099 = t.ExemptFrom1099; ExemptReason = t.ExemptReason ?? "";

        ToggleActiveCommand = new RelayCommand(
            () => Active = !Active,
            () => IsEditable);
        RevealTaxIdCommand = new AsyncRelayCommand(
            RevealTaxIdAsync,
            () => OnFile?.HasTaxId == true && !_taxIdCleared);
        ClearTaxIdCommand = new RelayCommand(ClearTaxId,
            () => IsEditable && (_typedTaxId is not null || (OnFile?.HasTaxId == true && !_taxIdCleared)));
        TakeOverCommand = new AsyncRelayCommand(
            TakeOverAsync, () => Lease?.IsHeldElsewhere == true);
        WebPortalCommand = new AsyncRelayCommand(
            WebPortalAsync, () => _existing is not null && _existing.Id != Guid.Empty);
        PortalLine = VendorPortalFlows.AccessLine(_s, _existing);
        // Booths line up with the vendor's record, so a vendor being added cannot be moved in
        // until it is saved once. F12 is Settings, where every booth and its renter shows.
        AddBoothCommand = new AsyncRelayCommand(AddBoothAsync, () => !IsNew);
        MoveOutOfBoothCommand = new AsyncRelayCommand(MoveOutOfBoothAsync, () => !IsNew && SelectedBooth is not null);
        ShowBoothSettingsCommand = new AsyncRelayCommand(ShowBoothSettingsAsync, () => !IsNew && _s.OpenSettings is not null);
        // Booths are loaded only after the booth commands exist, because changing SelectedBooth
        // raises OnSelectedBoothChanged, which uses MoveOutOfBoothCommand.
        LoadBooths();

        if (existing is not null)
        {
            // The version read at open time is copied into a local so the lease's check compares
            // the file against the moment the form opened, not against anything read later.
            var loaded = _loadedVersion;   // captured now
            Lease = new RecordLease(services.LeaseDesk(auth.Operator.Name), LeaseKeys.Dealer(existing.Id), "vendor " + existing.Code)
            {
                ChangedSinceOpened = () => services.Dealers.VersionOf(existing.Id) != loaded,
            };
            // Any change to the lease, such as being taken over or released, can flip IsEditable,
            // so the rail's enabled states are worked out again.
            Lease.PropertyChanged += (_, _) => { OnPropertyChanged(nameof(IsEditable)); RefreshActions(); };
            Lease.Open();
            // However the form closes - saved or given up - the lease goes with it.
            CloseRequested += (_, _) => Lease.Dispose();
        }
    }

    /// <summary>The tax information on file, or null for a vendor not yet saved.</summary>
    private DealerTaxInfo? OnFile => _existing?.Tax;

    /// <summary>Which page is on the screen (DEALER-ACCOUNTS.md, "Sellers").</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDealerSection), nameof(IsBusinessSection), nameof(IsTaxSection))]
    public partial DealerFormSection Section { get; set; }

    /// <summary>True while the vendor's own page is on the screen.</summary>
    public bool IsDealerSection => Section == DealerFormSection.Dealer;

    /// <summary>True while the business page is on the screen.</summary>
    public bool IsBusinessSection => Section == DealerFormSection.Business;

    /// <summary>True while the tax page is on the screen.</summary>
    public bool IsTaxSection => Section == DealerFormSection.Tax;

    /// <summary>
    /// Built on first use, not in the constructor, because Actions is only available once the rail
    /// has been built.
    /// </summary>
    private IReadOnlyList<DealerFormTab>? _tabs;

    /// <summary>The three pages, each with its own gesture, pinned to the rail like anywhere else
    /// in the shop (DEALER-ACCOUNTS.md, "Sellers").</summary>
    public IReadOnlyList<DealerFormTab> SectionTabs =>
        _tabs ??= [.. new[]
        {
            ("Alt+D", DealerFormSection.Dealer),
            ("Alt+B", DealerFormSection.Business),
            ("Alt+T", DealerFormSection.Tax),
        }.Select(t => new DealerFormTab(Actions.Single(a => a.Gesture == t.Item1), t.Item2)
            { IsCurrent = t.Item2 == Section })];

    /// <summary>
    /// When not new, _existing is never null, because IsNew is defined as _existing being null.
    /// </summary>
    public override string Title => IsNew ? "New vendor" : "Edit vendor " + _existing!.Code;

    /// <summary>True when this is a new vendor, false when editing one already on file.</summary>
    public bool IsNew => _existing is null;

    [ObservableProperty] public partial string Code { get; set; }

    /// <summary>The code is the vendor's identifier - it can never change once saved (a sale's
    /// commission history is filed under it); a correction is a new vendor plus turning this one
    /// off (BUILD-STATUS decisions). Editable only while adding.</summary>
    public bool CodeEditable => IsNew;

    /// <inheritdoc cref="CodeEditable"/>
    public bool CodeReadOnly => !CodeEditable;

    public string CodeNote => IsNew
        ? "Letters and digits, up to 10 - the code on the vendor's tags."
        : "The code cannot be changed once saved: everything is filed under it. To use another, add the vendor again (F2 in the lookup) and turn this one off (Alt-A).";

    [ObservableProperty] public partial string Name { get; set; }

    /// <summary>A vendor is never deleted (DEALER-ACCOUNTS.md, "Sellers");
    /// turning it off is this checkbox, reachable from this form too.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ActiveText))] public partial bool Active { get; set; }

    public string ActiveText => Active ? "Active" : "Not active - no new lines can be rung up for them";

    /// <summary>Per-vendor commission is an admin setting (Settings ▸ Vendor accounts).</summary>
    public bool ShowsCommission => _s.Settings.Store.PerDealerCommission;

    /// <summary>The vendor's commission rate in percent, blank to use the company's. Saving is
    /// decided by Save.</summary>
    [ObservableProperty] public partial string CommissionText { get; set; }

    public string CommissionNote =>
        $"Blank: the company's rate ({CommissionRule.Text(_s.Settings.Store.CommissionPercent)}, Settings > Vendor accounts). A change counts from this month on; earlier months keep the rate they had (the history, below).";

    public IReadOnlyList<string> CommissionHistoryLines { get; }

    public bool HasCommissionHistory => CommissionHistoryLines.Count > 0;

    /// <summary>
    /// Exactly one choice each for null, true and false, so the constructor's Single lookups always
    /// find one. The default text shows the shop's current setting at the time the form opens.
    /// </summary>
    private static IReadOnlyList<Choice<bool?>> OptionChoices(JalmeTia.Core.DealerAccounts.VendorOption option) =>
    [
        new(null, "Use the shop's default (" + (option.Default ? "yes" : "no") + ")"),
        new(true, "Yes, for this vendor"),
        new(false, "No, for this vendor"),
    ];

    public const string VendorOptionsNote = "Set by the shop, never by the vendor. The shop's defaults are in Settings > Vendor accounts; a setting here always counts for this vendor.";

    // How the rent lines of a vendor's month come to be, and whether their check is held -
    // blank is the shop's default (Settings > Vendor accounts).
    public IReadOnlyList<Choice<bool?>> AlwaysDeductRentChoices { get; }

    /// <inheritdoc cref="AlwaysDeductRentChoices"/>
    public IReadOnlyList<Choice<bool?>> SkipFirstMonthChoices { get; }

    /// <inheritdoc cref="AlwaysDeductRentChoices"/>
    public IReadOnlyList<Choice<bool?>> HoldPayoutChoices { get; }

    [ObservableProperty] public partial Choice<bool?> SelectedAlwaysDeductRent { get; set; }

    [ObservableProperty] public partial Choice<bool?> SelectedSkipFirstMonth { get; set; }

    [ObservableProperty] public partial Choice<bool?> SelectedHoldPayout { get; set; }

    // The rest of the vendor's details - all optional.

    [ObservableProperty] public partial string AddressLine1 { get; set; }

    [ObservableProperty] public partial string AddressLine2 { get; set; }

    [ObservableProperty] public partial string City { get; set; }

    [ObservableProperty] public partial string State { get; set; }

    [ObservableProperty] public partial string Zip { get; set; }

    [ObservableProperty] public partial string Phone { get; set; }

    [ObservableProperty] public partial string Email { get; set; }

    [ObservableProperty] public partial string Notes { get; set; }

    // "Business Information" page 2 (Alt-B) - all optional
    // (DEALER-ACCOUNTS.md, "Sellers").

    [ObservableProperty] public partial string BusinessName { get; set; }

    [ObservableProperty] public partial string OtherNames { get; set; }

    [ObservableProperty] public partial string BusinessAddressLine1 { get; set; }

    [ObservableProperty] public partial string BusinessAddressLine2 { get; set; }

    [ObservableProperty] public partial string BusinessCity { get; set; }

    [ObservableProperty] public partial string BusinessState { get; set; }

    [ObservableProperty] public partial string BusinessZip { get; set; }

    [ObservableProperty] public partial string OtherPhone { get; set; }

    [ObservableProperty] public partial string Website { get; set; }

    /// <summary>"Tax Information" page 3 (Alt-T) - all optional: what the
    /// 1099s need (DEALER-ACCOUNTS.md, "Sellers", "1099s").</summary>
    [ObservableProperty] public partial string LegalName { get; set; }

    /// <summary>What kind of entity the vendor is.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOtherClassification))]
    public partial ClassificationChoice SelectedClassification { get; set; }

    /// <summary>True when the classification is <see cref="TaxClassification.Other"/>, so the
    /// "says what" box opens (DEALER-ACCOUNTS.md, "Sellers").</summary>
    public bool IsOtherClassification => SelectedClassification.Value == TaxClassification.Other;

    /// <summary>What the entity is, when it is "Other".</summary>
    [ObservableProperty] public partial string OtherClassification { get; set; }

    /// <summary>Whether the tax ID is an SSN or an EIN. Changing this while keeping the number on
    /// file is refused on save (DEALER-ACCOUNTS.md, "1099s").</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TaxIdStatus))]
    public partial TaxIdKindChoice SelectedTaxIdKind { get; set; }

    /// <summary>When the W-9 came in, month/day/year (DATES.md).</summary>
    [ObservableProperty] public partial string W9ReceivedText { get; set; }

    /// <summary>The vendor's sales tax license - their own ID for reselling, not the shop's.</summary>
    [ObservableProperty] public partial string SalesTaxLicense { get; set; }

    /// <summary>Whether the vendor is exempt from 1099 reporting (DEALER-ACCOUNTS.md, "1099s");
    /// the reason is filed with it.</summary>
    [ObservableProperty] public partial bool ExemptFrom1099 { get; set; }

    /// <inheritdoc cref="ExemptFrom1099"/>
    [ObservableProperty] public partial string ExemptReason { get; set; }

    /// <summary>The full tax ID while Alt-R has it out; empty otherwise.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsTaxIdRevealed), nameof(TaxIdStatus))]
    public partial string RevealedTaxId { get; private set; } = "";

    /// <summary>True while the full number is on the screen.</summary>
    public bool IsTaxIdRevealed => RevealedTaxId.Length > 0;

    /// <summary>True while a number has been typed and not yet sealed - which is what saving does.</summary>
    public bool HasNewTaxId => _typedTaxId is not null;

    /// <summary>What is said about the tax ID now - not what is saved. Says nothing about a
    /// register without the company secrets key: <see cref="TaxIdWarning"/> says why, and the
    /// save says it again (BackupPasswords.md: the company secrets key).</summary>
    public string TaxIdStatus
    {
        // What is typed but not yet saved comes first. Next comes a missing number, then a pending
        // removal, then a revealed number. Only after those does it check whether this register's
        // key can open the sealed number.
        get
        {
            if (_typedTaxId is not null)
            {
                var digits = TaxId.Digits(_typedTaxId);
                var kind = SelectedTaxIdKind.Value;
                // A full mask is shown only when a kind is picked and the number passes its check,
                // so the last-four slice never runs on input that was refused.
                return kind is not null && TaxId.Problem(kind.Value, _typedTaxId) is null
                    ? "New number typed: " + TaxId.Mask(kind.Value, digits[^4..]) + " - sealed when you save."
                    : "New number typed - checked when you save.";
            }
            var file = OnFile;
            if (file is null || !file.HasTaxId)
                return "None on file.";
            if (_taxIdCleared)
                return "On file: " + file.MaskedTaxId + " - removed when you save.";
            return IsTaxIdRevealed
                ? "On file: " + RevealedTaxId + " (shown - Alt-R hides it)."
                : TaxId.CanOpen(file, _secrets)
                    ? "On file: " + file.MaskedTaxId + ". Alt-R shows it in full (admin PIN)."
                    : "On file: " + file.MaskedTaxId + ". It was sealed on another register and cannot be shown here; it is kept as it is.";
        }
    }

    /// <summary>Why a tax ID cannot be kept on this register, when it cannot (BackupPasswords.md:
    /// the company secrets key) - shown above the box instead of failing at save. Empty on an
    /// ordinary register.</summary>
    public string TaxIdWarning => TaxId.CannotSealReason(_secrets) switch
    {
        null => "",
        _ when _secrets is not CompanyKeyring =>
            "This register cannot keep a tax ID: it has no company secrets key.",
        var _ => "This register cannot keep a tax ID: its company secrets key cannot be opened "
            + "here. Restore it from the backup first.",
    };

    /// <summary>What the box shows now: a tax ID is typed into it, and the number is sealed as the
    /// vendor is saved, not as it is typed. Values pushed in (Alt-L, a save) are not typing.</summary>
    private string _taxIdBox = "";

    /// <inheritdoc cref="_taxIdBox"/>
    public string TaxIdText
    {
        get => _taxIdBox;
        // The setter goes straight to TaxIdTyped and raises no change for TaxIdText, so a bound
        // box is not written back while the user is typing.
        set => TaxIdTyped(value);
    }

    /// <summary>The key-typed path of <see cref="TaxIdText"/>. Refuses nothing at the form: a
    /// number is sealed only when the record is saved, which is when a refusal belongs.</summary>
    public void EnterTaxId(string typed)
    {
        TaxIdTyped(typed);
        OnPropertyChanged(nameof(TaxIdText));
    }

    private void TaxIdTyped(string typed)
    {
        _taxIdBox = typed ?? "";
        // Whitespace alone counts as nothing typed. The box still keeps exactly what was entered.
        _typedTaxId = string.IsNullOrWhiteSpace(typed) ? null : typed;
        if (_typedTaxId is not null)
        {
            // Typing after Alt-L cancels the removal, because a typed number replaces whatever is
            // on file when the vendor is saved.
            _taxIdCleared = false;   // typing a number after clearing restores taking it off
            RevealedTaxId = "";      // a number being typed, not one shown
        }
        TaxIdChanged();
    }

    /// <summary>Shows the vendor's full tax ID in place of its masking (DEALER-ACCOUNTS.md,
    /// "1099s") - always asks for the admin PIN, even for a cashier, and is recorded; the number
    /// itself never goes into the log. Pressed again, hides it.</summary>
    public IAsyncRelayCommand RevealTaxIdCommand { get; }

    /// <summary>Takes back a tax ID typed but not yet saved - with nothing typed, marks the one on
    /// file for taking off; Save carries it out.</summary>
    public IRelayCommand ClearTaxIdCommand { get; }

    /// <summary>
    /// Alt-L pressed once takes back the typed number. Pressed again with nothing typed, it marks
    /// the number on file for removal. Marking is a no-op when no number is on file.
    /// </summary>
    private void ClearTaxId()
    {
        if (_typedTaxId is not null)
        {
            _typedTaxId = null;
            _taxIdBox = "";
            OnPropertyChanged(nameof(TaxIdText));
        }
        else
            _taxIdCleared = OnFile?.HasTaxId == true;
        RevealedTaxId = "";
        TaxIdChanged();
    }

    private void TaxIdChanged()
    {
        // Clears any save problem, because the tax ID it described has just changed.
        Problem = "";
        OnPropertyChanged(nameof(TaxIdStatus));
        OnPropertyChanged(nameof(HasNewTaxId));
        RevealTaxIdCommand.NotifyCanExecuteChanged();
        ClearTaxIdCommand.NotifyCanExecuteChanged();
    }

    private async Task RevealTaxIdAsync()
    {
        // Pressed again, it hides the number without asking for the PIN.
        if (IsTaxIdRevealed)
        {
            RevealedTaxId = "";
            return;
        }
        var code = _existing!.Code;
        var auth = await _s.Authorization.RequireAsync(Permission.DealerTaxId,
            "Showing vendor " + code + "'s full tax ID");
        if (!auth.Granted)
            return;   // cancelled
        // The permission alone is not enough: a cashier's grant without the admin PIN is refused
        // here.
        if (!auth.AdminPinEntered)
        {
            Problem = "Showing the full tax ID needs the admin PIN.";
            return;
        }
        // The page is switched before the number is set, because leaving the Tax page clears
        // RevealedTaxId in OnSectionChanged.
        Section = DealerFormSection.Tax;   // the number lands on the page that shows it
        var shown = TaxId.Open(OnFile, _secrets);
        if (shown is null)
        {
            Problem = "The tax ID on file cannot be opened on this register: it was sealed on another "
                + "register, or this register's key was replaced. It is kept as it is.";
            return;
        }
        RevealedTaxId = shown;
        // The log names the vendor and the operator but never the number itself.
        _s.Log.Write("Vendors", $"showed the full tax ID of vendor {code} ({_existing.Name}) - by {auth.Operator.Name}, admin PIN");
    }

    /// <summary>The booth highlighted on the booth tab, or null.</summary>
    [ObservableProperty]
    public partial DealerBoothRow? SelectedBooth { get; set; }

    /// <summary>The booth tab's summary line.</summary>
    [ObservableProperty] public partial string BoothTotalText { get; private set; } = "";

    /// <summary>The vendor's booths that are current or still to come; changes need the admin PIN
    /// and are saved as they are made (DEALER-ACCOUNTS.md, "Booth rental").</summary>
    public ObservableCollection<DealerBoothRow> Booths { get; } = [];

    public string BoothsNote => IsNew
        ? "Booths are added once the vendor is saved: Enter saves, then open them again (F5 in the lookup, Enter in F11 L)."
        : "A booth change is saved as soon as it is made (admin PIN) - Enter and Esc do not change it.";

    /// <summary>What the tab just did (a move in or out, or why one could not).</summary>
    [ObservableProperty] public partial string BoothMessage { get; private set; } = "";

    /// <inheritdoc cref="BoothMessage"/>
    [ObservableProperty] public partial bool BoothMessageIsProblem { get; private set; }

    public IAsyncRelayCommand AddBoothCommand { get; }

    public IAsyncRelayCommand MoveOutOfBoothCommand { get; }

    /// <summary>F12 under the booth tab - Settings' Booths/Stands page (ELSEWHERE.md, "Settings",
    /// "Booths/Stands"); shown only when settings are available here.</summary>
    public IAsyncRelayCommand ShowBoothSettingsCommand { get; }

    /// <summary>The rail actions that belong to the booth tab.</summary>
    public IReadOnlyList<RailAction> BoothKeys => [.. Actions.Where(a => a.Gesture is "Alt+N" or "Alt+O" or "F12")];

    private DateOnly Today => BusinessDate.Today(_s.Clock);

    private void LoadBooths()
    {
        // The highlighted rental is kept by Id across the reload. When that rental is gone, the
        // first row is highlighted, or none if the list is empty.
        var keep = SelectedBooth?.RentalId;
        Booths.Clear();
        if (IsNew)
        {
            BoothTotalText = "No booth yet.";
            return;
        }
        var list = _s.Booths.Current();
        // A tenancy is listed while it has no move-out day, or its last day is today or later.
        // Booths still to come are included.
        foreach (var tenancy in list.For(_existing!.Code).Where(t => t.MoveOut is null || t.MoveOut.Value >= Today))
            Booths.Add(new DealerBoothRow(tenancy.Id, list.CodeOf(tenancy.BoothId),
                list.ById(tenancy.BoothId)?.MonthlyRent ?? 0m, tenancy.MoveIn, tenancy.MoveOut));
        var board = BoothBoard.Of(list, _existing.Code, Today);
        BoothTotalText = board.Booths == 0
            ? "No booth today" + (_existing.Booth is not null && Booths.Count == 0
                ? " (on the old record: " + _existing.Booth + ")" : "") + "."
            : board + " today";
        SelectedBooth = Booths.FirstOrDefault(b => b.RentalId == keep) ?? Booths.FirstOrDefault();
    }

    /// <summary>The picker for adding a booth: every booth free today
    /// (<see cref="BoothBoard.FreeOn"/>), with its rent and any booking still to come.</summary>
    public LookupViewModel FreeBoothPicker()
    {
        // The free booths are taken once, when the picker is built, and each search filters that
        // same snapshot.
        var free = BoothBoard.FreeOn(_s.Booths.Current(), Today);
        return new LookupViewModel("Add a booth for " + _existing?.Code, ("Booth", "Rent/month", "Where / booked"),
            q => free
                .Where(b => string.IsNullOrWhiteSpace(q)
                    || b.Booth.Code.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase)
                    || (b.Booth.Description?.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase) ?? false))
                .Select(b => new LookupRow(b.Booth.Id, b.Booth.Code,
                    BoothBoard.Amount(b.Booth.MonthlyRent),
                    string.Join(" - ", new[] { b.Booth.Description, b.Next is null ? null : "booked from " + BoothTenancy.Day(b.Next.MoveIn) }
                        .Where(p => !string.IsNullOrEmpty(p))))));
    }

    private async Task AddBoothAsync()
    {
        Section = DealerFormSection.Dealer;   // the booth tab sits on the vendor's own page
        var code = _existing!.Code;
        // Checked before the picker opens, so an empty picker is never shown.
        if (BoothBoard.FreeOn(_s.Booths.Current(), Today).Count == 0)
        {
            SayBooth("No booth is free today. F12 opens Settings > Booths/Stands, where booths are added and each one's renter shown.", true);
            return;
        }
        var picker = FreeBoothPicker();
        if (!await _s.Dialogs.ShowAsync(picker) || picker.SelectedValue is not Guid boothId)
            return;   // esc - nothing changed
        var booth = _s.Booths.Current().CodeOf(boothId);
        var prompt = new PromptViewModel(code + " moves into booth " + booth,
            "Moving in on (month/day/year) - today unless you change it. A part month's rent follows Settings > Vendor accounts.",
            DealerSaleRow.DateText(Today),
            text => DealerSaleRow.ParseDate(text, Today) is var d && d is not null
                ? _s.Booths.Current().MoveIn(boothId, code, d.Value, Guid.Empty).Fault : "Type a date like 9/30/2026.");
        // The date is parsed again from the prompt's final text, because the check above does not
        // hand back the date it parsed.
        if (!await _s.Dialogs.ShowAsync(prompt) || DealerSaleRow.ParseDate(prompt.Text, Today) is not { } from)
            return;   // esc - nothing changed
        await ChangeBoothsAsync("Moving " + code + " into booth " + booth + " from " + BoothTenancy.Day(from) + " (booth rent)",
            list => list.MoveIn(boothId, code, from, Guid.NewGuid()),
            code + " moved into " + booth + " from " + BoothTenancy.Day(from) + ".");
    }

    private async Task MoveOutOfBoothAsync()
    {
        Section = DealerFormSection.Dealer;
        if (SelectedBooth is not { } row)
            return;
        var code = _existing!.Code;
        var prompt = new PromptViewModel(code + " moves out of booth " + row.Code,
            "Their last day in the booth (month/day/year), charged as the rent run counts it - today unless you change it. The booth shows as free the day after.",
            DealerSaleRow.DateText(Today),
            text => DealerSaleRow.ParseDate(text, Today) is var d && d is not null
                ? _s.Booths.Current().MoveOut(row.RentalId, d.Value).Fault : "Type a date like 9/30/2026.");
        if (!await _s.Dialogs.ShowAsync(prompt) || DealerSaleRow.ParseDate(prompt.Text, Today) is not { } last)
            return;   // esc - nothing changed
        await ChangeBoothsAsync("Moving " + code + " out of booth " + row.Code + ", last day " + BoothTenancy.Day(last) + " (booth rent)",
            list => list.MoveOut(row.RentalId, last),
            code + " moves out of " + row.Code + ": " + BoothTenancy.Day(last) + " is their last day; it shows as free from "
                + BoothTenancy.Day(last.AddDays(1)) + ".");
    }

    /// <summary>Move-ins and move-outs are saved as they are made, so F5 in the vendor lookup
    /// shows the right booth. Admin PIN on every change (DEALER-ACCOUNTS.md, "Booth rental"),
    /// unless it has already been entered.</summary>
    private async Task ChangeBoothsAsync(string reason, Func<BoothList, (BoothList Kept, string? Explanation)> change, string done)
    {
        // A PIN already entered when the form opened covers every booth change. Otherwise each
        // change asks again - for the admin PIN whenever one is set, whatever vendor editing needs.
        var auth = _auth.AdminPinEntered ? _auth
            : await _s.Authorization.RequireAsync(_s.Pins.AdminPinSet ? Permission.DealerAccounts : Permission.Dealers, reason);
        if (!auth.Granted)
        {
            SayBooth("Nothing was changed: booth changes need the admin PIN.", true);
            return;
        }
        var book = _s.BoothBook;
        var before = book.Current();
        // The change is tried on the current list. Its refusal reason comes first; when there is
        // none, Save may still refuse, for example if the book moved on since "before".
        var (kept, explanation) = change(before);
        explanation ??= book.Save(before, kept, auth);
        if (explanation is not null)
        {
            SayBooth(explanation, true);
            return;
        }
        // Rent that the move makes due is charged before the tab reloads, so the reload shows the
        // result.
        DealerAccountFlows.RunDue(_s);   // what the change makes due is charged now
        LoadBooths();
        SayBooth(done, false);
    }

    /// <summary>Settings' Booths/Stands page (F12 under the booth tab) - to see every booth,
    /// sort the whole list by vendor or status, or change one (ELSEWHERE.md, "Settings").</summary>
    private async Task ShowBoothSettingsAsync()
    {
        await _s.OpenSettings!(new SettingsRequest(_existing!.Code, false, false, false));
        LoadBooths();   // a change made there reads back here
    }

    private void SayBooth(string message, bool problem)
    {
        BoothMessage = message;
        BoothMessageIsProblem = problem;
    }

    /// <summary>How a failed Save/toggle is shown while the form stays open
    /// (DEALER-ACCOUNTS.md, "Sellers" - Alt-A toggles inactive/active).</summary>
    [ObservableProperty] public partial string Problem { get; private set; } = "";

    /// <summary>The vendor as it was saved (SAVING.md). Null until then.</summary>
    public Dealer? Saved { get; private set; }

    public IRelayCommand ToggleActiveCommand { get; }

    /// <summary>This record's editing lock - null for a vendor not yet saved (SYNC.md, "Editing
    /// the same record from the office and a register").</summary>
    public RecordLease? Lease { get; }

    /// <summary>False while another register holds this vendor - or this one has been taken over -
    /// so the surface shows it read-only.</summary>
    public bool IsEditable => Lease?.IsEditable ?? true;

    /// <inheritdoc cref="TakeOverAsync"/>
    public IAsyncRelayCommand TakeOverCommand { get; }

    /// <inheritdoc cref="WebPortalAsync"/>
    public IAsyncRelayCommand WebPortalCommand { get; }

    /// <summary>The vendor portal line - on, off, or the invitation still waiting
    /// (VENDOR-PORTAL.md).</summary>
    [ObservableProperty] public partial string PortalLine { get; private set; } = "";

    /// <summary>Invites the vendor to the vendor portal, invites them again, or removes their
    /// access (VENDOR-PORTAL.md) - only while the shop has the portal on, and only with the admin
    /// PIN; afterwards the portal line says what happened.</summary>
    private async Task WebPortalAsync()
    {
        var dealer = _existing!;   // the command is disabled for a vendor not yet saved
        if (!_s.Settings.Store.VendorPortal.Enabled)
        {
            Problem = "The vendor portal is off for this shop: an admin turns it on in Settings > Vendor accounts.";
            return;
        }
        // Same rule as the reveal: an existing admin-PIN grant is reused; a new grant without the
        // PIN is refused.
        var auth = _auth.AdminPinEntered ? _auth : await _s.Authorization.RequireAsync(Permission.Dealers, "The vendor portal for " + dealer.Code);
        if (!auth.Granted)
            return;   // declined
        if (!auth.AdminPinEntered)
        {
            Problem = "Inviting a vendor to the vendor portal needs the admin PIN.";
            return;
        }
        // Against the record in the file, not this form's instance - another register may have
        // saved this vendor since it opened, and the write refuses on a stale version.
        var line = await VendorPortalFlows.ManageAsync(_s, _s.Dealers.ById(dealer.Id) ?? dealer, auth);
        if (line is not null)
            PortalLine = line;
    }

    /// <summary>Lets THIS register change the record another register holds - after a second
    /// confirmation - then opens it for editing (SYNC.md, "Editing the same record from the office
    /// and a register").</summary>
    private async Task TakeOverAsync()
    {
        // A reason comes back only when the take-over fails; on success the lease's change event
        // updates the form.
        if (Lease is { } lease && await lease.TakeOverAsync() is { } reason)
            Problem = reason;
    }

    /// <summary>Save is refused while the record cannot be edited here.</summary>
    protected override bool CanAccept() => IsEditable;

    /// <summary>The one save is Enter (SAVING.md); booth changes remain separate, saved as they
    /// are made.</summary>
    protected override string AcceptLabel => "Save";

    /// <summary>The rail: Enter saves (WINDOWS.md, "No default buttons"); the page gestures
    /// (Alt-D/B/T) pin to the rail like anywhere else (DEALER-ACCOUNTS.md, "Sellers").</summary>
    protected override IReadOnlyList<RailAction> BuildActions() =>
    [
        new("Enter", AcceptLabel, new RelayCommand(Accept, CanAccept), RailTone.Positive, true)
        {
            Help = "Saves the vendor, once the code, name and phone are filled in and everything typed is complete. A tax ID typed is sealed as it is saved.",
        },
        new("Alt+D", "Vendor", new RelayCommand(() => Section = DealerFormSection.Dealer))
        {
            Help = "Shows the vendor's details: code, name, phone, email, mailing address, notes - and commission, when per-vendor rates are on.",
        },
        new("Alt+B", "Business", new RelayCommand(() => Section = DealerFormSection.Business))
        {
            Help = "Shows the business details, all optional: the name they trade under, the other names and codes they go by (a nickname, an old booth number, a code on their labels - each finds them at the register), a business address, another phone, a website.",
        },
        new("Alt+T", "Tax (W-9)", new RelayCommand(() => Section = DealerFormSection.Tax))
        {
            Help = "Shows what the 1099s need, from the vendor's W-9, all optional: legal name, classification, tax ID (masked), sales tax license.",
        },
        new("Alt+A", "Active on/off", ToggleActiveCommand, RailTone.Normal, true)
        {
            Help = "Turns the vendor off (no new lines can be rung up for them; their history stays) or back on. A vendor is never deleted.",
        },
        new("Alt+R", "Show tax ID", RevealTaxIdCommand, RailTone.Normal, true)
        {
            Help = "Shows the vendor's full tax ID (SSN or EIN) - always needs the admin PIN, and is recorded without the number. Pressed again, hides it.",
        },
        new("Alt+L", "Clear tax ID", ClearTaxIdCommand, RailTone.Normal, true)
        {
            Help = "Takes back a tax ID just typed; with nothing typed, removes the one on file when you save.",
        },
        new("Alt+N", "Add a booth", AddBoothCommand)
        {
            Help = "Moves the vendor into a booth: pick one of the booths free today (with its rent), then the move-in day - today unless you type another. Needs the admin PIN, and is saved at once.",
        },
        new("Alt+O", "Move out", MoveOutOfBoothCommand)
        {
            Help = "Moves the vendor out of the highlighted booth: their last day is today unless you type another, and the booth shows as free the day after. Needs the admin PIN, and is saved at once.",
        },
        new("F12", "Booth settings", ShowBoothSettingsCommand)
        {
            Help = "Opens Settings > Booths/Stands showing this vendor's booths, to see every booth, sort by vendor or status, or change one (Settings' admin PIN).",
        },
        new("Alt+W", "Vendor portal", WebPortalCommand, RailTone.Normal, _s.Settings.Store.VendorPortal.Enabled)
        {
            Help = "The vendor portal (when the shop has it on): invites the vendor by email to see their own sales, statements, checks and 1099s on Lakemont's site, invites them again, or removes their access. Always the admin PIN; a saved vendor only.",
        },
        new("Alt+K", "Take over", TakeOverCommand)
        {
            Help = "When another register has this vendor open (the banner says who), takes it over so it can be changed here - needs the admin PIN, and is recorded. The other register's form then shows it read-only.",
        },
        new("Esc", "Cancel", new RelayCommand(Cancel), RailTone.Normal, true) { Help = "Closes the form without saving." },
    ];

    /// <summary>Validates and builds the vendor, or returns why not (admin PIN is asked
    /// by the caller, DEALER-ACCOUNTS.md, "Sellers").</summary>
    public (Dealer? Vendor, string? Problem) Build()
    {
        // Same checks as Save, minus the lease, code, alias and sealing steps that OnAccepting
        // adds.
        var (v, problem, _) = BuildWithSection();
        return (v, problem);
    }

    /// <summary>Build, plus - when it fails - which page holds the problem, so Save can take
    /// the cashier there (DEALER-ACCOUNTS.md, "Sellers").</summary>
    private (Dealer? Vendor, string? Problem, DealerFormSection Section) BuildWithSection()
    {
        // When per-vendor rates are hidden, the rate on file is carried over untouched, so turning
        // the setting off never clears a rate.
        decimal? commission = _existing?.CommissionPercent;
        if (ShowsCommission)
        {
            commission = null;
            if (!string.IsNullOrWhiteSpace(CommissionText))
            {
                // This shows the 0-100 message for any failed parse; the range itself is checked
                // later by ProblemOnTheForm.
                if (!NumberText.TryDecimal(CommissionText, out var percent))
                    return (null, "Commission is a percent from 0 to 100, to two decimal places - or blank for the company's rate.", DealerFormSection.Dealer);
                commission = percent;
            }
        }

        // The code of a vendor on file always comes from the record and never from the box, so the
        // key a sale's history is filed under cannot change.
        var v = new Dealer(IsNew ? Code : _existing!.Code, Name, _existing?.Booth, Active, commission,
            AddressLine1, AddressLine2, City, State, Zip, Dealer.FormatPhone(Phone) ?? Phone, Email, Notes).Normalised();
        // Validation runs in three passes, each followed by a ProblemOnTheForm check. A failure is
        // tied to the first page whose fields were added: vendor details, then business, then tax
        // and options.
        if (v.ProblemOnTheForm() is { } problem)
            return (null, problem, DealerFormSection.Dealer);

        v = v with
        {
            Business = new DealerBusiness(BusinessName, BusinessAddressLine1, BusinessAddressLine2,
                BusinessCity, BusinessState, BusinessZip, Dealer.FormatPhone(OtherPhone) ?? OtherPhone, Website).Normalised(),
            Aliases = AliasList.Parse(OtherNames),
        };
        if (v.ProblemOnTheForm() is { } businessProblem)
            return (null, businessProblem, DealerFormSection.Business);

        var (tax, taxProblem) = BuildTax();
        if (taxProblem is not null)
            return (null, taxProblem, DealerFormSection.Tax);

        var options = new DealerOptions(SelectedAlwaysDeductRent.Value, SelectedSkipFirstMonth.Value, SelectedHoldPayout.Value);
        // New vendors carry Guid.Empty; SaveWithRate is given IsNew and no version for them.
        v = (v with { Tax = tax, Id = _existing?.Id ?? Guid.Empty, Options = options }).Normalised();
        if (v.ProblemOnTheForm() is { } taxCrossProblem)
            return (null, taxCrossProblem, DealerFormSection.Tax);

        return (v, null, DealerFormSection.Dealer);
    }

    /// <summary>The W-9 block's share of <see cref="BuildWithSection"/> - what the vendor wrote on
    /// the form the 1099s are filled from (DEALER-ACCOUNTS.md, "Sellers"). Keeps the sealed tax ID
    /// on file unless it is replaced or taken off; a number typed is sealed by the save.</summary>
    private (DealerTaxInfo? Tax, string? Problem) BuildTax()
    {
        DateOnly? received = null;
        if (!string.IsNullOrWhiteSpace(W9ReceivedText))
        {
            var today = BusinessDate.Today(_s.Clock);
            if (DealerSaleRow.ParseDate(W9ReceivedText, today) is not { } day)
                return (null, "Type the day the W-9 came in as month/day/year (9/24/2026).");
            // W-9 dates are checked against the business date, so a W-9 received later today is
            // still accepted.
            if (day > today)
                return (null, "The W-9 cannot have come in after today.");
            received = day;
        }

        var chosen = SelectedTaxIdKind.Value;
        // The sealed number on file is kept only when nothing was typed and no removal is pending.
        // In every other case the new record has none until OnAccepting seals the typed number.
        var kept = _typedTaxId is null && !_taxIdCleared && OnFile?.HasTaxId == true ? OnFile : null;
        if (_typedTaxId is not null)
        {
            if (chosen is null)
                return (null, "Pick whether the tax ID is a Social Security number (SSN) or an EIN.");
        }
        else if (kept is not null && chosen != kept.TaxIdKind)
        {
            return (null, chosen is null
                ? "To remove the tax ID on file, press Alt-L (Clear tax ID)."
                : "Type the number again to change it between SSN and EIN.");
        }

        return (new DealerTaxInfo(LegalName, SelectedClassification.Value, OtherClassification,
            kept?.TaxIdKind, kept?.SealedTaxId, kept?.TaxIdLastFour,
            received, SalesTaxLicense, ExemptFrom1099, ExemptReason), null);
    }

    // Saving is Enter-only (no second on-screen control, WINDOWS.md); Alt-A stays in the
    // rail (DEALER-ACCOUNTS.md: the form has its own controls).

    protected override bool OnAccepting()
    {
        // The lease can lapse while the form sits open - a save after that would land on a
        // record this register no longer holds (SYNC.md, failure modes).
        if (Lease is not null && !Lease.CheckLapse())
        {
            // Checked before anything is built, so an expired lease never reaches the save.
            Problem = Lease.Banner + ". " + Lease.BannerHint;
            return false;
        }
        var (v, problem, page) = BuildWithSection();
        if (v is null)
        {
            Problem = problem!;
            Section = page;   // the cashier is taken to the page with the problem
            return false;
        }
        // Duplicates are checked only for a new vendor, because the code of a vendor on file
        // cannot change.
        if (IsNew && _s.Dealers.Find(v.Code) is { } existing)
        {
            Problem = $"There is already a vendor {existing.Code} ({existing.Name}). Pick another code, or change that vendor (F5 in the lookup).";
            Section = DealerFormSection.Dealer;   // the code is on the Vendor page
            return false;
        }
        // A nickname can never be one vendor's own code or another vendor's other name - checked
        // here, where all the vendors are at hand (DEALER-ACCOUNTS.md, "Other names").
        if (v.AliasProblem(_s.Dealers.Search(string.Empty)) is { } aliasProblem)
        {
            Problem = aliasProblem;
            Section = DealerFormSection.Business;   // the other names are on the Business page
            return false;
        }
        // The tax ID is sealed with the shop's key here, as the vendor is saved - what the box
        // gathered was only the number (SAVING.md; DEALER-ACCOUNTS.md, "1099s").
        var typed = _typedTaxId;
        if (typed is not null)
        {
            try
            {
                var tax = v.Tax ?? new DealerTaxInfo();
                // Kind is non-null here: BuildTax refuses a typed number with no kind.
                v = v with { Tax = TaxId.Seal(tax, SelectedTaxIdKind.Value!.Value, typed, _secrets) };
            }
            catch (TaxIdRefusedException e)
            {
                Problem = e.Message;
                Section = DealerFormSection.Tax;
                return false;
            }
        }
        try
        {
            // The loaded version lets the store refuse a save over a newer copy. The rate-history
            // row is dated by this month's billing month.
            Saved = _s.Dealers.SaveWithRate(
                v, IsNew, IsNew ? null : _loadedVersion,
                ChangedBy.Of(_auth),
                rate: new RateHistory(Guid.CreateVersion7(_s.Clock.Now),
                    JalmeTia.Core.DealerAccounts.BillingMonth.Of(BusinessDate.Today(_s.Clock)), _s.PostedBy(_auth)),
                plans: _s.CommissionHistory).Kept;
        }
        catch (DealerChangedMeanwhileException e)
        {
            Problem = e.Message;
            return false;
        }
        catch (ArgumentException e)
        {
            Problem = e.Message;
            return false;
        }
        catch (HeldRecordException e)
        {
            Problem = e.Message;
            return false;
        }   // a take-over between the check above and the save lands here (SYNC.md)
        catch (RegisterRetiredException e)
        {
            Problem = e.Message;
            return false;   // this register was replaced by a restore (SYNC.md, "The manager PIN")
        }
        catch (RegisterBehindException e)
        {
            Problem = e.Message;
            return false;   // the file comes down first (SYNC.md: the registration lock)
        }
        // A typed number counts as replaced only when one was on file before, and as added
        // otherwise. A removal is logged only when nothing was typed.
        var taxDetail = typed is not null
            ? (OnFile?.HasTaxId == true ? ", tax ID replaced" : ", tax ID added")
            : _taxIdCleared ? ", tax ID removed" : "";
        // Clearing happens after the save succeeds, so a failed save leaves the typed number in
        // place for another try.
        _typedTaxId = null;   // sealed now
        _taxIdBox = "";
        OnPropertyChanged(nameof(TaxIdText));
        RevealedTaxId = "";          // the full number is never left on screen
        var line = _auth.AdminPinEntered ? $"{_auth.Operator.Name}, admin PIN" : _auth.Operator.Name;
        // Options and other names are logged only when they differ from the record as it was
        // opened.
        var options = Saved.Options == _existing?.Options ? "" : ", options: " + OptionsText(Saved.Options);
        options += Saved.Aliases == _existing?.Aliases ? "" : ", other names: " + (Saved.Aliases?.Text ?? "none");
        _s.Log.Write("Vendors", $"{(IsNew ? "added" : "edited")} vendor {Saved.Code} ({Saved.Name}){(Saved.Active ? "" : ", not active")}{taxDetail}{options} - by {line}");
        return true;
    }

    private static string OptionsText(DealerOptions? o) =>
        $"always deduct rent {Yes(o?.AlwaysDeductRent)}, skip the first month {Yes(o?.SkipFirstMonthRent)}, no check {Yes(o?.HoldPayout)}";

    private static string Yes(bool? value) => value is null ? "shop's default" : value.Value ? "yes" : "no";

    /// <summary>A change to anything typed clears the problem the last save left.</summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        base.OnPropertyChanged(e);
        // Only fields listed in Typed clear the problem. Changes such as Problem itself, Section
        // or the booth fields leave it alone, which keeps a message from wiping itself.
        if (e.PropertyName is { } name && Typed.Contains(name))
            Problem = "";   // re-evaluate on next Save
    }

    /// <summary>The vendor's classification of the entity, as on the W-9. Other opens a box to
    /// say what (DEALER-ACCOUNTS.md, "Sellers").</summary>
    public static IReadOnlyList<ClassificationChoice> Classifications { get; } =
    [
        new(null, "Not given"),
        new(TaxClassification.Individual, "Individual / sole proprietor"),
        new(TaxClassification.CCorporation, "C corporation"),
        new(TaxClassification.SCorporation, "S corporation"),
        new(TaxClassification.Partnership, "Partnership"),
        new(TaxClassification.TrustEstate, "Trust / estate"),
        new(TaxClassification.LlcC, "LLC taxed as a C corporation"),
        new(TaxClassification.LlcS, "LLC taxed as an S corporation"),
        new(TaxClassification.LlcP, "LLC taxed as a partnership"),
        new(TaxClassification.Other, "Other (say what)"),
    ];

    /// <summary>Whether the tax ID is a Social Security number or an EIN (DEALER-ACCOUNTS.md,
    /// "1099s").</summary>
    public static IReadOnlyList<TaxIdKindChoice> TaxIdKinds { get; } =
    [
        new(null, "No tax ID"),
        new(TaxIdKind.Ssn, "Social Security number (SSN)"),
        new(TaxIdKind.Ein, "Employer identification number (EIN)"),
    ];

    /// <summary>
    /// Ordinal matching against nameof values, so a property renamed without its entry here stops
    /// clearing the problem.
    /// </summary>
    private static readonly HashSet<string> Typed = new(StringComparer.Ordinal)
    {
        nameof(Code), nameof(Name), nameof(Phone), nameof(Email), nameof(CommissionText),
        nameof(AddressLine1), nameof(AddressLine2), nameof(City), nameof(State), nameof(Zip), nameof(Notes),
        nameof(BusinessName), nameof(OtherNames), nameof(BusinessAddressLine1), nameof(BusinessAddressLine2),
        nameof(BusinessCity), nameof(BusinessState), nameof(BusinessZip), nameof(OtherPhone), nameof(Website),
        nameof(LegalName), nameof(SelectedClassification), nameof(OtherClassification),
        nameof(SelectedTaxIdKind), nameof(W9ReceivedText), nameof(SalesTaxLicense), nameof(ExemptFrom1099), nameof(ExemptReason),
    };

    partial void OnSectionChanged(DealerFormSection value)
    {
        // Leaving the Tax page hides the revealed number. The same check in Reveal is why the page
        // is set first.
        if (value != DealerFormSection.Tax)
            RevealedTaxId = "";   // the number is only shown while this page is
        foreach (var tab in SectionTabs)
            tab.IsCurrent = tab.Section == value;
    }

    partial void OnSelectedBoothChanged(DealerBoothRow? value) => MoveOutOfBoothCommand.NotifyCanExecuteChanged();
}
