/*
 * Edits the vendor-accounts settings: commission rate, rent day and proration, late fees,
 * vendor-option defaults, advances, checkbooks, 1099 details and the vendor portal switch. The
 * constructor copies the stored settings into editable text and switches and keeps the loaded
 * values (_loaded, _versions, _was, _commissionWas, _portalWas) as the baseline. BuildCommission,
 * Build and BuildForm1099 read the form back and return null with a problem message when a field
 * is wrong. Validate runs the builders for their messages. Apply runs them again, saves through
 * SaveStore, then writes one activity-log line per changed part and a commission-history record
 * when the rate or per-vendor switch changed.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Checks;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Security;
using JalmeTia.Core.Store;
using JalmeTia.Core.VendorPortal;
using JalmeTia.Data;
using JalmeTia.ViewModels.Infrastructure;
using static JalmeTia.Core.DealerAccounts.BillingMonth;

namespace JalmeTia.ViewModels.Settings;

/// Settings · Vendor accounts.
public sealed partial class DealerAccountsSectionViewModel : SettingsSectionViewModel, ISectionKeys
{
    public const string Form1099KindHelp = "Ask your accountant which one. The default is the 1099-NEC: what the shop pays a vendor counts as payment for their work or business, not as an employee's wages. The 1099-MISC's \"other income\" is for income that is not pay for work. Everything 1099 follows this choice - the list, the pages, the CSV, the printed copies and the vendor portal's copy.";
    /// <summary>
    /// The rent-day field shows this word for a stored day of 31, and Build turns it back into 31
    /// in any letter case.
    /// </summary>
    public const string LastDayText = "last";
    public const string DeductRentHelp = "On by default. Off: vendors pay their rent, fees and charges at the register, and their check is their whole sales (an advance still comes off).";
    public const string SkipFirstMonthHelp = "Off by default. On: no rent is charged for the month a vendor first moves in.";
    public const string HoldPayoutHelp = "Off by default. On: no check is printed - their sales are held on their account and paid with their first check after it is turned off.";

    private readonly ISettingsStore _store;
    /// <summary>
    /// The settings as loaded; Apply saves a copy of it with only this section's parts replaced, so
    /// every other part goes back as it was read here.
    /// </summary>
    private readonly StoreSettings _loaded;
    /// <summary>
    /// Read once with _loaded and passed unchanged to SaveStore on every Apply.
    /// </summary>
    private readonly IReadOnlyDictionary<string, Guid> _versions;
    /// <summary>
    /// The business date, fixed at construction; it dates a late-fee switch-on and names the
    /// billing month in commission log lines and history.
    /// </summary>
    private readonly DateOnly _today;
    /// <summary>
    /// The loaded dealer-account settings, the baseline Apply compares against for each log line
    /// and BuildCheckBooks compares against for its result.
    /// </summary>
    private readonly DealerAccountSettings _was;
    private readonly CommissionRule _commissionWas;
    private readonly ActivityLog? _log;
    private readonly IClock _clock;
    /// <summary>
    /// Credit text for log lines; starts from the constructor's operator and is replaced by
    /// UnlockedBy.
    /// </summary>
    private string _by;
    private AuthorizationResult? _auth;
    private readonly bool _portalWas;

    /// <summary>The operator to credit with the action, captured when the section is unlocked.</summary>
    public override void UnlockedBy(AuthorizationResult auth)
    {
        // The base runs first; By is then copied as it stands, so later Apply log lines credit
        // whoever unlocked the section rather than the constructor's operator.
        base.UnlockedBy(auth);
        _by = By;
        _auth = auth;   // credited on the commission-change history row, too
    }

    /// <summary>The commission-rate change log. Set by the composition root.</summary>
    public ICommissionHistoryRepository? CommissionHistory { get; init; }

    /// <summary>The vendor portal's status copy - set by the composition root.</summary>
    public string VendorPortalStatus { get; init; } = string.Empty;

    /// <summary>
    /// The constructor falls back to the first entry (NEC) when the stored form matches neither
    /// choice.
    /// </summary>
    public IReadOnlyList<Choice<Form1099Kind>> Form1099Kinds { get; } = new[]
    {
        new Choice<Form1099Kind>(JalmeTia.Core.Reporting.Form1099Kind.Nec,
            "1099-NEC - nonemployee compensation, box 1 (1a from 2026) - the default"),
        new Choice<Form1099Kind>(JalmeTia.Core.Reporting.Form1099Kind.Misc, "1099-MISC - other income, box 3"),
    };

    /// <summary>
    /// Filled from the stored books in the constructor; the add command only appends, and nothing
    /// here removes a row.
    /// </summary>
    public ObservableCollection<CheckBookRow> CheckBooks { get; } = [];

    /// <summary>
    /// The constructor picks the stored proration with First, so a stored value outside these three
    /// throws there.
    /// </summary>
    public IReadOnlyList<Choice<RentProration>> Prorations { get; } =
    [
        new(RentProration.ByDays, "By days - the days they had it, of the month's days"),
        new(RentProration.FullMonth, "The full month's rent"),
        new(RentProration.None, "Nothing for a part month"),
    ];

    /// <summary>The vendor portal switch.</summary>
    public bool VendorPortal
    {
        get => field;
        set => SetProperty(ref field, value);
    }

    /// <summary>The copy next to the portal switch.</summary>
    public static string VendorPortalHelp =>
        "Off by default. On: an admin can invite a vendor (Alt-W on their form) and the owner can from "
        + "Corvale's site. About once an hour the main register sends Corvale's site the invited vendors' own "
        + "sales, account, statements, checks and 1099s (tax IDs only as the last four) - nothing of "
        + "anyone not invited. Vendors may ask to change their address, email or phone; you accept or "
        + "turn it down (F11 then L, Alt-C). Off: nothing is sent, and Corvale's site deletes what it held.";

    /// <summary>Raised when a save turns the portal on or off; the composition root hangs the sync on it.</summary>
    public Action? PortalChanged { get; init; }

    /// <summary>
    /// Store and clock must not be null; log and operator may be, in which case nothing is logged
    /// and the credit reads "unknown".
    /// </summary>
    public DealerAccountsSectionViewModel(ISettingsStore store, IClock clock,
        ActivityLog? log = null, AuthorizationResult? by = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(clock);
        _store = store;
        _loaded = store.Store;
        _versions = store.StoreVersions();
        _log = log;
        _clock = clock;
        _auth = by;
        // An operator who entered the admin PIN is credited as "{Name}, admin PIN", otherwise by
        // name alone.
        _by = by is null ? "unknown" : by.AdminPinEntered ? $"{by.Operator.Name}, admin PIN" : by.Operator.Name;
        _today = BusinessDate.Today(clock);
        _commissionWas = store.Store.Commission;
        CommissionPercentText = NumberText.Percent(_commissionWas.Percent);
        PerDealerCommission = _commissionWas.PerDealer;

        // Sets both the local shorthand and the _was baseline from the same stored value.
        DealerAccountSettings s = _was = store.Store.DealerAccounts;
        // A stored 31 shows as "last"; for example, a stored 15 shows as "15".
        RentDayText = s.RentDay == 31 ? LastDayText : s.RentDay.ToString(CultureInfo.InvariantCulture);
        Proration = Prorations.First(p => p.Value == s.Proration);
        LateFees = s.LateFees.On;
        LateFeeText = Money.Format(s.LateFees.Amount);
        GraceDaysText = s.LateFees.GraceDays.ToString(CultureInfo.InvariantCulture);
        OneOffCharges = s.OneOffCharges;
        Deposits = s.Deposits;
        DeductRent = s.VendorOptions.AlwaysDeductRent.Default;
        SkipFirstMonth = s.VendorOptions.SkipFirstMonthRent.Default;
        HoldPayout = s.VendorOptions.HoldPayout.Default;
        Advances = s.Advances;
        // No stored threshold leaves the field blank, which BuildForm1099 reads back as null.
        ThresholdText = s.Form1099.Threshold is { } t ? Money.Format(t) : string.Empty;
        PayerTinText = s.Form1099.PayerTin ?? string.Empty;
        Phone1099Text = s.Form1099.Phone ?? string.Empty;
        Form1099Kind = Form1099Kinds.FirstOrDefault(k => k.Value == s.Form1099.Form) ?? Form1099Kinds[0];
        foreach (CheckBook book in s.Books) CheckBooks.Add(new CheckBookRow(book.Id, book.Name));
        VendorPortal = store.Store.VendorPortal.Enabled;
        // Kept apart from the VendorPortal property, which the user may flip, so Apply can tell
        // whether a save changed it.
        _portalWas = store.Store.VendorPortal.Enabled; // the change, for the activity log

        // Each new row gets a fresh version-7 id and an empty name; it only reaches the store when
        // Apply runs.
        AddCheckBookCommand = new RelayCommand(() => CheckBooks.Add(new(Guid.CreateVersion7(), string.Empty)));
        Keys =
        [
            new RailAction("Alt+N", "New checkbook", AddCheckBookCommand, RailTone.Normal, true, null)
            {
                Help = "Adds a checkbook - another series of check numbers, for another bank account or stock. "
                    + "Name it; it is saved with Alt-S. A checkbook is never removed.",
            },
        ];
    }

    public IReadOnlyList<RailAction> Keys { get; }

    /// <summary>The 1099 list (F11 N): the payments by year, and who gets the forms.</summary>
    public static string Form1099Help =>
        "F11 N lists every vendor paid in a year and who gets the form chosen above: paid the "
        + "threshold or more, not marked exempt. Blank threshold: the IRS's figure for the year (600.00 "
        + "through 2025, 2,000.00 from 2026, for either form). The store's EIN prints as the payer's. "
        + "The phone for 1099 questions (blank by default) prints on every vendor's copy - the IRS "
        + "requires one; until it is typed the copies say it is not set.";

    /// <summary>Reads the 1099 settings off the form, validating the shapes the form can be wrong in.</summary>
    public Form1099Settings BuildForm1099(out string? problem)
    {
        // Stays null when the field is blank, which the saved settings take as the IRS's figure.
        decimal? threshold = null;
        if (!string.IsNullOrWhiteSpace(ThresholdText))
        {
            if (!NumberText.TryDecimal(ThresholdText, out decimal amount, decimal.Zero))
            {
                problem = "The 1099 threshold is an amount, like 2000.00 - or blank for the IRS's.";
                // The null return always comes with a message in problem; callers test the result
                // for null.
                return null!;
            }
            threshold = amount;
        }
        // nine digits, however they are typed, saved as nn-nnnnnnn
        string tin = PayerTinText?.Trim() ?? string.Empty;
        // Example: "12 3456789" has nine digits and only digits and spaces, so it becomes
        // "12-3456789"; text with any other character is kept as typed, trimmed.
        string digits = new(tin.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length == 9 && tin.All(c => char.IsAsciiDigit(c) || c is ' ' or '-'))
            tin = digits[..2] + "-" + digits[2..];
        string phone = Phone1099Text?.Trim() ?? string.Empty;
        // Blank TIN and blank phone are stored as null, and a missing kind selection defaults to
        // NEC.
        Form1099Settings form = new(threshold, tin.Length == 0 ? null : tin,
            Form1099Kind?.Value ?? JalmeTia.Core.Reporting.Form1099Kind.Nec, phone.Length == 0 ? null : phone);
        // Past the shape checks above, the settings object's own Problem decides whether the form
        // is returned.
        problem = form.Problem;
        return problem is null ? form : null!;
    }

    /// <summary>The checkbooks read off their rows. The same list when nothing changed.</summary>
    private IReadOnlyList<CheckBook> BuildCheckBooks()
    {
        // Names are trimmed, and a null name becomes empty.
        List<CheckBook> now = [.. CheckBooks.Select(b => new CheckBook(b.Id, (b.Name ?? string.Empty).Trim()))];
        // When the rows read back equal the loaded books element by element, the loaded list is
        // returned rather than the new one.
        return now.SequenceEqual(_was.Books) ? _was.CheckBooks : now;
    }

    public IRelayCommand AddCheckBookCommand { get; }

    /// <summary>The advance-checks switch.</summary>
    [ObservableProperty] private bool _advances;

    public override string Title => "Vendor accounts";
    public override bool OnCards => true;
    public override string SearchTerms => "commission rate 1099 payment statement check ledger late fee";

    // Dealer accounts is the one collection a second register must not edit - see SettingsSectionViewModel.
    protected override string LeaseSection => "dealer-accounts";

    /// <summary>The company's monthly commission, in percent (Core Reporting settlement).</summary>
    [ObservableProperty] private string _commissionPercentText = string.Empty;

    /// <summary>On: each vendor may have a rate of their own, which replaces this one for them.</summary>
    [ObservableProperty] private bool _perDealerCommission;

    /// <summary>On the form: what the commission settlement takes (Core Reporting), and per-vendor rates.</summary>
    public static string CommissionHelp =>
        "Taken at the month-end settlement, the same rate for every vendor. A change counts from this "
        + "month on; earlier months keep the rate they had, and every change is kept in the history of commission rates.";

    public static string PerDealerHelp =>
        "On: the vendor form gets a commission field, and a rate typed there replaces the one above for "
        + "that vendor. Off: every vendor pays the rate above; rates on vendors are kept for when it is on again.";

    /// <summary>
    /// Parses the percent text and pairs it with the per-vendor switch; for example, "12.5" with
    /// the switch on gives a rule of 12.5 and PerDealer true. The rule's own Problem decides the
    /// rest.
    /// </summary>
    public CommissionRule BuildCommission(out string? problem)
    {
        if (!NumberText.TryDecimal(CommissionPercentText, out decimal percent, decimal.Zero))
        {
            problem = "The commission is a percent - type a number from 0 to 100, like 10 or 12.5 (0 for none).";
            return null!;
        }
        CommissionRule rule = new(percent, PerDealerCommission);
        problem = rule.Problem;
        return problem is null ? rule : null!;
    }

    /// <summary>The rent day - a day of the month, or "last".</summary>
    [ObservableProperty] private string _rentDayText = string.Empty;

    /// <summary>The proration kind, as the selector's item.</summary>
    [ObservableProperty] private Choice<RentProration> _proration;

    /// <summary>The late-fee switch.</summary>
    [ObservableProperty] private bool _lateFees;

    [ObservableProperty] private string _lateFeeText = string.Empty;
    [ObservableProperty] private string _graceDaysText = string.Empty;
    [ObservableProperty] private bool _oneOffCharges;
    [ObservableProperty] private bool _deposits;

    /// <summary>The three vendor-options defaults (DEALERS.md): the shop's starting point for every
    /// vendor - a vendor's own copies of these are set on their form and are not this.</summary>
    [ObservableProperty] private bool _deductRent;
    [ObservableProperty] private bool _skipFirstMonth;
    [ObservableProperty] private bool _holdPayout;

    public static string VendorOptionsHelp =>
        "The shop's default for every vendor. To set one vendor differently, open them (F11 then L, Enter) - the vendor form has the same three. Vendors never change these, not on the vendor portal either.";

    public VendorOptionSettings BuildVendorOptions() => new()
    {
        AlwaysDeductRent = new VendorOption(DeductRent),
        SkipFirstMonthRent = new VendorOption(SkipFirstMonth),
        HoldPayout = new VendorOption(HoldPayout),
    };

    /// <summary>1099 threshold (blank = the IRS's), payer's tax ID (blank = none) and the phone for
    /// 1099 questions (blank = none).</summary>
    [ObservableProperty] private string _thresholdText = string.Empty;
    [ObservableProperty] private string _payerTinText = string.Empty;
    [ObservableProperty] private string _phone1099Text = string.Empty;

    /// <summary>The 1099 layout - the 1099-MISC's box 3 (other income) or the 1099-NEC's box 1 (1a
    /// from 2026). Ask an accountant; the layouts are too unlike to pick for the shop.</summary>
    [ObservableProperty] private Choice<Form1099Kind> _form1099Kind;

    public JalmeTia.Core.DealerAccounts.DealerAccountSettings Build(out string? problem)
    {
        // Starts at 31 so "last" needs no parsing; any other text is parsed into day by TryInt.
        int day = 31;
        if (!string.Equals(RentDayText?.Trim(), LastDayText, StringComparison.OrdinalIgnoreCase)
            && !NumberText.TryInt(RentDayText, out day))
        {
            // Only the text's shape is checked here; the settings' Problem is consulted at the
            // end.
            problem = "The rent day is a day of the month, 1 to 28, or \"last\".";
            return null!;
        }
        if (!NumberText.TryDecimal(LateFeeText, out decimal fee, decimal.Zero) || !NumberText.TryInt(GraceDaysText, out int grace))
        {
            problem = "The late fee is an amount and the grace days a whole number.";
            return null!;
        }
        // BuildForm1099 writes its message straight into this method's problem, so a null form
        // returns with that message already set.
        Form1099Settings form = BuildForm1099(out problem)!;
        if (form is null) return null!;
        // Example: late fees off in the stored settings and switched on now give today's business
        // date; in every other case, including switching off, the stored start date is kept.
        DateOnly? since = LateFees && !_was.LateFees.On ? _today : _was.LateFees.From;
        JalmeTia.Core.DealerAccounts.DealerAccountSettings settings = new(day, Proration.Value)
        {
            LateFees = new LateFeeSettings(LateFees, fee, grace, since),
            OneOffCharges = OneOffCharges,
            Deposits = Deposits,
            VendorOptions = BuildVendorOptions(),
            Advances = Advances,
            CheckBooks = BuildCheckBooks(),
            Form1099 = form,
        };
        // The settings object's Problem is the last check; any message it gives replaces the null
        // result.
        problem = settings.Problem;
        return problem is null ? settings : null!;
    }

    /// <summary>
    /// The free-text fields of the section: the payer's tax ID and each checkbook name.
    /// </summary>
    public override IEnumerable<string> TypedText() => [PayerTinText, .. CheckBooks.Select(b => b.Name)];

    /// <summary>
    /// A commission problem is reported first; only without one does the tuple run Build and take
    /// its message.
    /// </summary>
    public override string? Validate()
    {
        BuildCommission(out string? commissionProblem);
        return commissionProblem ?? (Build(out string? problem), problem).problem;
    }

    public override string? Moved() => MovedByApply();

    /// <summary>
    /// Both builders run again with their messages discarded; if either is invalid, Apply returns
    /// without saving or logging anything.
    /// </summary>
    public override void Apply()
    {
        CommissionRule? commission = BuildCommission(out _);
        JalmeTia.Core.DealerAccounts.DealerAccountSettings? settings = Build(out _);
        if (commission is null || settings is null) return;
        // A with-copy of the loaded settings: the dealer accounts, the commission percent, the
        // per-vendor switch and the portal switch come from the form.
        SaveStore(_store, _loaded, _loaded with
        {
            DealerAccounts = settings,
            CommissionPercent = commission.Percent,
            PerDealerCommission = commission.PerDealer,
            VendorPortal = new VendorPortalSettings(VendorPortal),
        }, _versions);
        // Compared with the value at construction, so the log line and PortalChanged happen only
        // when this save flipped the switch.
        if (VendorPortal != _portalWas)
        {
            _log?.Write("Settings", $"the vendor portal turned {(VendorPortal ? "on" : "off")} - by {_by}");
            PortalChanged?.Invoke();
        }
        // The old and new rates go in the log line with the billing month of the business date the
        // section opened on.
        if (commission.Percent != _commissionWas.Percent)
            _log?.Write("Settings", $"company commission changed from "
                + $"{CommissionRule.Text(_commissionWas.Percent)} to {CommissionRule.Text(commission.Percent)} "
                + $"(from {BillingMonth.Of(_today).Name}) - by {_by}");
        if (commission.PerDealer != _commissionWas.PerDealer)
            _log?.Write("Settings", $"per-vendor commission rates turned "
                + $"{(commission.PerDealer ? "on" : "off")} (from {BillingMonth.Of(_today).Name}) - by {_by}");
        // One history record covers a change to the rate, the per-vendor switch or both, with the
        // before and after of each.
        if (commission.Percent != _commissionWas.Percent || commission.PerDealer != _commissionWas.PerDealer)
        {
            DateTimeOffset now = _clock.Now;
            // Prefers the authorization from construction or unlock, then the base Author; without
            // either, the station itself is credited.
            AuthorizationResult? auth = _auth ?? Author;
            Operator by = auth?.Operator ?? Operator.Station(_store.Station.StationName);
            // The id and the posting time come from the same clock reading.
            CommissionHistory?.Record(new CommissionChange(Guid.CreateVersion7(now), null,
                _commissionWas.Percent, commission.Percent, BillingMonth.Of(_today),
                new PostedBy(now, _store.Station.StationName, by, auth?.AdminPinEntered ?? false))
            {
                FromPerDealer = _commissionWas.PerDealer,
                ToPerDealer = commission.PerDealer,
            });
        }
        // Vendor-option defaults are logged one line per changed option.
        LogVendorOptions(settings.VendorOptions);
        if (settings.Advances != _was.Advances)
            _log?.Write("Settings", $"advance checks turned {(settings.Advances ? "on" : "off")} - by {_by}");
        // The log line says only whether the tax ID and phone are set, never their values.
        if (settings.Form1099 != _was.Form1099)
            _log?.Write("Settings", $"1099 settings: {settings.Form1099.Forms.Name}, threshold "
                + $"{(settings.Form1099.Threshold is { } t ? Money.Format(t) : "the IRS's")}, store's tax ID "
                + $"{(settings.Form1099.PayerTin is null ? "not set" : "set")}, phone for 1099 questions "
                + $"{(settings.Form1099.Phone is null ? "not set" : "set")} - by {_by}");
        // A line for each checkbook added or renamed.
        foreach (CheckBook book in settings.Books)
        {
            // Books are matched by id: one missing from the baseline is logged as added, one with
            // a different name as renamed.
            CheckBook? before = _was.Books.FirstOrDefault(b => b.Id == book.Id);
            if (before is null) _log?.Write("Settings", $"checkbook \"{book.Name}\" added - by {_by}");
            else if (before.Name != book.Name)
                _log?.Write("Settings", $"checkbook \"{before.Name}\" renamed \"{book.Name}\" - by {_by}");
        }
    }

    /// <summary>One line per vendor-options default the save changed (DEALERS.md), like the other
    /// log lines in this section.</summary>
    private void LogVendorOptions(VendorOptionSettings now)
    {
        // Each entry pairs a log name with the stored and the new default; only entries whose two
        // values differ are written.
        VendorOptionSettings before = _was.VendorOptions;
        (string Name, bool Was, bool Now)[] changed =
        [
            ("always deduct rent", before.AlwaysDeductRent.Default, now.AlwaysDeductRent.Default),
            ("skip the first month's rent", before.SkipFirstMonthRent.Default, now.SkipFirstMonthRent.Default),
            ("no check (hold payouts)", before.HoldPayout.Default, now.HoldPayout.Default),
        ];
        foreach ((string name, bool was, bool next) in changed)
            if (was != next)
                _log?.Write("Settings", $"vendor option \"{name}\" {(next ? "on" : "off")} by default for vendors - by {_by}");
    }
}
