using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sales;
using JalmeTia.Data;
using JalmeTia.ViewModels.Sync;

namespace JalmeTia.ViewModels.Settings;

/// <summary>
/// One vendor sale, open in a card. The percent and the two dates are free text so the owner can
/// fix them in place, then go through <see cref="DealerSale"/> the way every other screen does.
/// </summary>
public sealed partial class DealerSaleRow : ObservableObject
{
    private readonly DateOnly _today;

    public DealerSaleRow(DealerSale sale, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(sale);
        _today = today;
        Id = sale.Id;
        DealerCode = sale.DealerCode;
        // Invariant "0.##" writes 12.50 as 12.5 and 10 as 10, so ToSale reads the same text back
        // on any machine culture.
        PercentText = sale.Percent.ToString("0.##", CultureInfo.InvariantCulture);
        StartText = DateText(sale.Start);
        EndText = sale.End is { } end ? DateText(end) : string.Empty;
        Note = sale.Note ?? string.Empty;
        // Worked out once here from the loaded end date. A sale whose end is today is still
        // running and stays editable.
        IsPast = sale.End is { } to && to < today;
    }

    public Guid Id { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))]
    public partial string DealerCode { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))]
    public partial string PercentText { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))]
    public partial string StartText { get; set; }

    /// <summary>Empty until the sale is ended, which means open-ended.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))]
    public partial string EndText { get; set; }

    [ObservableProperty]
    public partial string Note { get; set; }

    [ObservableProperty]
    public partial bool WantsFocus { get; set; }

    /// <summary>True for a row added but not yet applied.</summary>
    public bool IsNew { get; init; }

    /// <summary>The sale is over; history rather than something to change.</summary>
    public bool IsPast { get; }

    /// <summary>False once the sale is over; the row still shows, as history.</summary>
    public bool IsEditable => !IsPast;

    /// <summary>The vendor's code and the sale's period, for the card title.</summary>
    public string Summary
    {
        get
        {
            // Re-parses the row on every read, so the card title follows each keystroke. An entry
            // that does not parse shows the raw code and the reason instead.
            DealerSale? sale = ToSale(out string? problem);
            return sale is null
                ? DealerCode + " - " + problem
                : Dealer.NormaliseCode(sale.DealerCode) + " " + sale.Describe(_today);
        }
    }

    /// <summary>Build the sale the row says, or why it says nothing.</summary>
    public DealerSale? ToSale(out string? problem)
    {
        string code = Dealer.NormaliseCode(DealerCode ?? string.Empty);
        string subject = code.Length == 0 ? "A vendor sale" : code + "'s sale";
        // A trailing percent sign is allowed: "15%" and "15" both read as 15.
        if (!decimal.TryParse(PercentText?.Trim().TrimEnd('%'), NumberStyles.Number,
            CultureInfo.InvariantCulture, out decimal percent))
        {
            problem = subject + ": the percent off is not a number.";
            return null;
        }
        // The start is required. Only the end may be blank.
        if (ParseDate(StartText, _today) is not { } start)
        {
            problem = subject + ": the start date is not a date (type 9/30/2026).";
            return null;
        }
        DateOnly? end = null;
        if (!string.IsNullOrWhiteSpace(EndText))
        {
            if (ParseDate(EndText, _today) is not { } parsed)
            {
                problem = subject + ": the end date is not a date (type 9/30/2026, or "
                    + "leave it blank).";
                return null;
            }
            end = parsed;
        }
        var sale = new DealerSale(Id, code, percent, start, end,
            string.IsNullOrWhiteSpace(Note) ? null : Note.Trim());
        // Text that parses can still be refused by the sale's own rules, so the row yields nothing
        // then.
        problem = sale.Problem();
        return problem is null ? sale : null;
    }

    public static string DateText(DateOnly day) => day.ToString("M/d/yyyy", CultureInfo.InvariantCulture);

    /// <summary>A date as the owner writes one, or null: 10/1/2026, 10/1/26, or 2026-10-01,
    /// with no year meaning this year.</summary>
    public static DateOnly? ParseDate(string? text, DateOnly today)
    {
        text = text?.Trim() ?? string.Empty;
        // Full forms are tried first, so a typed year is never overridden by the current one.
        string[] forms = ["M/d/yyyy", "M/d/yy", "yyyy-MM-dd"];
        if (DateOnly.TryParseExact(text, forms, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out DateOnly date))
        {
            return date;
        }
        // With no year, the current year is added: "9/30" in 2026 reads as 9/30/2026.
        return DateOnly.TryParseExact($"{text}/{today.Year}", "M/d/yyyy", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out date) ? date : null;
    }
}

/// <summary>
/// The owner's vendor sales: one card per sale, with the period, the split and the overlap shown
/// rather than refused. The collection travels whole and the write path diffs it against what
/// this opened, so editing one sale cannot lose another.
/// </summary>
public sealed partial class DealerSalesSectionViewModel : SettingsSectionViewModel
{
    private readonly IDealerSaleRepository _sales;
    private readonly IDealerRepository _dealers;
    private readonly DateOnly _today;
    private IReadOnlyList<DealerSale> _before;
    private IReadOnlyDictionary<Guid, Guid> _versions;
    private readonly ActivityLog? _log;
    private AuthorizationResult? _by;
    private readonly RowLeases _leases;

    public override void UnlockedBy(AuthorizationResult auth)
    {
        base.UnlockedBy(auth);
        // Kept as the author for the next save, ahead of the base class's Author.
        _by = auth;
    }

    public DealerSalesSectionViewModel(IDealerSaleRepository sales, IDealerRepository dealers,
        IClock clock, ActivityLog? log = null, AuthorizationResult? by = null)
    {
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(dealers);
        ArgumentNullException.ThrowIfNull(clock);
        _sales = sales;
        _dealers = dealers;
        _log = log;
        _by = by;
        // Today is fixed when the section opens. Every date rule here uses that day, even if the
        // screen stays open past midnight.
        _today = BusinessDate.Today(clock);
        _leases = new RowLeases(this);
        // The sales and their versions are read together as the baseline. Apply diffs against the
        // first, and Moved compares against the second.
        _before = sales.All();
        _versions = sales.Versions();
        OverlapWarning = string.Join(" ",
            DealerSale.Overlaps(_before).Select(o => o.Describe(_today)));
        Rows = new ObservableCollection<DealerSaleRow>();
        foreach (DealerSaleRow row in _before.Select(s => new DealerSaleRow(s, _today)))
        {
            Rows.Add(row);
        }
        // Open on the first sale still running or yet to come, and fall back to a past one only if
        // that is all there is.
        Selected = Rows.FirstOrDefault(r => !r.IsPast) ?? Rows.FirstOrDefault();
        AddCommand = new RelayCommand(Add);
        // Ending and deleting are allowed only while this device holds the selected row's lease.
        EndNowCommand = new RelayCommand(EndNow, () => LeaseEditable);
        DeleteCommand = new RelayCommand(Delete, () => LeaseEditable);
    }

    public override string Title => "Vendor sales";

    /// <summary>Shown as cards.</summary>
    public override bool OnCards => true;

    public override string SearchTerms => "dealer sales split commission void";

    public override RecordLease? ShownLease => _leases.Shown;
    public override bool ContentEditable => true;

    public override void ShownNow()
    {
        _leases.Active = true;
        LeaseSelected();
    }

    public override void ReleaseLeases() => _leases.ReleaseAll();

    private void LeaseSelected()
    {
        DealerSaleRow? row = Selected;
        // Only sales already stored get a lease key. A row added in this session has nothing to
        // hold.
        _leases.Highlight(
            row is not null && _before.Any(b => b.Id == row.Id)
                ? LeaseKeys.DealerSale(row.Id) : null,
            Selected?.DealerCode + "'s vendor sale", () =>
            {
                LeaseChanged();
                EndNowCommand?.NotifyCanExecuteChanged();
                DeleteCommand?.NotifyCanExecuteChanged();
            });
    }

    public ObservableCollection<DealerSaleRow> Rows { get; }

    [ObservableProperty]
    public partial DealerSaleRow? Selected { get; set; }

    partial void OnSelectedChanged(DealerSaleRow? value) => LeaseSelected();

    /// <summary>Shown up front, so the owner knows of overlapping sales before a customer
    /// buys.</summary>
    public string OverlapWarning { get; }

    [ObservableProperty]
    public partial string Message { get; set; } = string.Empty;

    public IRelayCommand AddCommand { get; }

    public IRelayCommand EndNowCommand { get; }

    public IRelayCommand DeleteCommand { get; }

    private void Add()
    {
        // A new sale starts as 10% off from today, with no end.
        var row = new DealerSaleRow(new DealerSale(Guid.NewGuid(), string.Empty, 10m, _today,
            null), _today) { IsNew = true };
        // Only the new card asks for focus, so an earlier one does not take it back.
        foreach (DealerSaleRow other in Rows)
        {
            other.WantsFocus = false;
        }
        row.WantsFocus = true;
        Rows.Add(row);
        Selected = row;
        Message = "New sale: type the vendor's code, the percent off and the dates.";
    }

    /// <summary>
    /// End what is running as of today: yesterday becomes its last day. A sale that started
    /// today has no yesterday, so it is removed instead; the message says which.
    /// </summary>
    private void EndNow()
    {
        DealerSaleRow? row = Selected;
        DealerSale? sale = row?.ToSale(out _);
        if (sale is null || !sale.IsActiveOn(_today))
        {
            Message = "Only a sale running today can be ended now.";
            return;
        }
        // Ending as of yesterday would put the end before the start, so the row is dropped
        // instead.
        if (sale.Start == _today)
        {
            Rows.Remove(row!);
            Selected = null;
            Message = sale.DealerCode + "'s sale started today, so ending it removes it.";
            return;
        }
        // The end is set to the day before today: on 10/5 it becomes 10/4.
        row!.EndText = DealerSaleRow.DateText(_today.AddDays(-1));
        Message = sale.DealerCode + "'s sale ended: its last day was yesterday.";
    }

    private void Delete()
    {
        if (Selected is null)
        {
            return;
        }
        // An applied sale that has started is history and is refused; one not yet in force can
        // be removed. A row added in this session never saved and is simply dropped.
        bool stored = _before.Any(b => b.Id == Selected.Id);
        DealerSale? sale = Selected.ToSale(out _) ?? _before.FirstOrDefault(b => b.Id == Selected.Id);
        if (stored && sale is not null && sale.Start <= _today)
        {
            Message = "Only a sale that has not started can be deleted. "
                + "End a running one instead (Alt-E).";
            return;
        }
        // Captured before Selected is cleared, which is needed for the message.
        bool wasNew = !stored;
        Rows.Remove(Selected);
        Selected = null;
        Message = wasNew ? "The new sale was removed; it was never saved." : "Sale deleted.";
    }

    /// <inheritdoc />
    public override IEnumerable<string> TypedText() => Rows.Select(r => r.Note);

    /// <inheritdoc />
    public override string? Validate()
    {
        var after = new List<DealerSale>(Rows.Count);
        foreach (DealerSaleRow row in Rows)
        {
            // Stops at the first invalid row, so the owner sees one problem at a time.
            var sale = row.ToSale(out string? problem);
            if (sale is null)
            {
                return problem;
            }
            // Every sale must name a vendor that exists, old and new alike.
            if (_dealers.Find(sale.DealerCode) is null)
            {
                return "There is no vendor " + sale.DealerCode + ".";
            }
            after.Add(sale);
        }
        // ProblemFor gets the whole list and the changed sales, with removals left aside, so
        // overlaps are reported rather than refused.
        var (changed, _) = DealerSale.ChangesFrom(_before, after);
        return DealerSale.ProblemFor(after, changed, _today);
    }

    /// <summary>The whole list to write: the open sales as they now read, with a sale held on
    /// another device kept exactly as loaded.</summary>
    private List<DealerSale> After() => Rows.Select(r => _leases.HeldElsewhere(LeaseKeys.DealerSale(r.Id))
        ? _before.FirstOrDefault(b => b.Id == r.Id)! : r.ToSale(out _)!).OfType<DealerSale>().ToList();

    /// <inheritdoc />
    public override string? Moved()
    {
        // A sale has moved if its stored version differs from the one read at load. Only sales
        // this save changes or removes are checked. The first one found is named.
        var (changed, removed) = DealerSale.ChangesFrom(_before, After());
        IReadOnlyDictionary<Guid, Guid> now = _sales.Versions();
        DealerSale? moved = changed.Select(s => s.Id).Concat(removed)
            .Where(id => _versions.TryGetValue(id, out var was) && now.TryGetValue(id, out var current)
                && was != current)
            .Select(id => _sales.All().FirstOrDefault(s => s.Id == id)
                ?? _before.First(s => s.Id == id))
            .FirstOrDefault();
        return moved is null ? null : moved.DealerCode + "'s sale from "
            + RecordWords.Day(moved.Start);
    }

    /// <inheritdoc />
    public override void Apply()
    {
        // The save gets the baseline and its versions, so it can write only what differs.
        _sales.Save(_before, After(), _today, _versions, ChangedBy.OfOrNull(_by ?? Author));
        // The baseline is re-read after saving, so the next diff and version check start from what
        // was just written.
        IReadOnlyList<DealerSale> savedNow = _sales.All();
        IReadOnlyDictionary<Guid, Guid> versionsNow = _sales.Versions();
        _before = savedNow;
        _versions = versionsNow;
    }
}
