using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core;
using JalmeTia.Core.Corrections;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Search;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Reports;

namespace JalmeTia.ViewModels.Search;

/// <summary>The store-wide sale search, which is the whole of <see cref="StoreSearchWindow"/>: the boxes that narrow, the closest sales first, Up and Down through them, Enter opening the one in hand.</summary>
public sealed partial class StoreSearchViewModel : DialogViewModel
{
    private readonly RegisterServices _s;
    private readonly Func<CompletedSale, Task> _open;
    private bool _quiet;
    private IRelayCommand<PaidByOption> _pickPaidBy;
    private IReadOnlyList<CompletedSale> _sales = Array.Empty<CompletedSale>();
    private IReadOnlyList<SaleCorrection> _corrections = Array.Empty<SaleCorrection>();
    private IReadOnlyDictionary<string, string> _vendorNames = new Dictionary<string, string>();
    private IReadOnlyList<ItemType> _types = Array.Empty<ItemType>();

    /// <summary>Opens the window: the words it is started with seed the Words box.</summary>
    public StoreSearchViewModel(RegisterServices services, StoreSearchMode mode = StoreSearchMode.Look, Func<CompletedSale, Task> open = null, string words = "")
    {
        ArgumentNullException.ThrowIfNull(services);
        _s = services;
        Mode = mode;
        _open = open;
        // Every box's change handler calls Search; with _quiet up, seeding Words runs no search,
        // so the constructor searches once, through Reload, after the data is loaded.
        _quiet = true;
        Words = words;
        _quiet = false;
        Reload();
    }

    /// <summary>Which words the window wears.</summary>
    public StoreSearchMode Mode { get; }

    /// <summary>True when the search is the no-receipt return's way to the sale - so the window says so, and takes it.</summary>
    public bool NoReceipt => Mode == StoreSearchMode.NoReceipt;

    /// <summary>True when the search was opened to look: Enter showing the sale is the whole of it.</summary>
    public bool Look => Mode == StoreSearchMode.Look;

    /// <inheritdoc />
    public override string Title => NoReceipt ? "No receipt - find the sale first" : "Store search (Alt-F5)";

    /// <summary>The line under the title: what one will do, since the two read alike off the keyboard.</summary>
    public string Instructions => NoReceipt
        ? "Type the amount the customer remembers, or words from the item - a guess is fine; the closest come first. F9 takes the highlighted sale back as a normal return (Enter opens it to look first). Not there: F6 goes on to a return without the sale (the admin PIN). Esc goes back."
        : "Fill in anything you know - words from the item, an amount, the invoice number, dates, the vendor, the type, the card's last four. Up and Down move in the list; Enter opens the sale. Both registers' sales, as far as they have synced here.";

    // --- the boxes -----------------------------------------------------------------

    /// <summary>Words from the item, or the note that went on the sale (<see cref="SaleQuery.Words"/>): every one must turn up.</summary>
    [ObservableProperty]
    public partial string Words { get; set; } = string.Empty;

    /// <summary>An amount, as the dollars are written (<see cref="SaleQuery.Amount"/>).</summary>
    [ObservableProperty]
    public partial string AmountText { get; set; } = string.Empty;

    /// <summary>The invoice number, whole or any part (<see cref="SaleQuery.Invoice"/>).</summary>
    [ObservableProperty]
    public partial string InvoiceText { get; set; } = string.Empty;

    /// <summary>The first day, as it is asked for on the day-close (<see cref="SaleQuery.From"/>).</summary>
    [ObservableProperty]
    public partial string FromText { get; set; } = string.Empty;

    /// <summary>The last day (<see cref="SaleQuery.To"/>).</summary>
    [ObservableProperty]
    public partial string ToText { get; set; } = string.Empty;

    /// <summary>The vendor: words from the name or the code, or the number itself (<see cref="SaleQuery.Vendor"/>).</summary>
    [ObservableProperty]
    public partial string VendorText { get; set; } = string.Empty;

    /// <summary>The item's type (<see cref="SaleQuery.Type"/>).</summary>
    [ObservableProperty]
    public partial string TypeText { get; set; } = string.Empty;

    /// <summary>The card's last four, for the invoice that took one (<see cref="SaleQuery.CardLastFour"/>).</summary>
    [ObservableProperty]
    public partial string CardText { get; set; } = string.Empty;

    /// <summary>An inventory number, whole (<see cref="SaleQuery.Inventory"/>).</summary>
    [ObservableProperty]
    public partial string InventoryText { get; set; } = string.Empty;

    /// <summary>Alt-B's cycle through how the sale was paid - every sale, then cash, card, check, gift card, store credit, layaway, then every sale again (<see cref="SaleQuery.PaidBy"/>).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PaidByText), nameof(PaidByOptions))]
    public partial TenderKind? PaidBy { get; set; }

    /// <summary>How the sale was paid, as the Paid by box shows it (<see cref="SaleQuery.PaidBy"/>).</summary>
    public string PaidByText => Label(PaidBy);

    /// <summary>How a tender kind is said, and the word for any kind.</summary>
    private static string Label(TenderKind? kind) => kind switch
    {
        TenderKind.GiftCard => "Gift card",
        TenderKind.StoreCredit => "Store credit",
        TenderKind.Layaway => "Layaway",
        { } k => k.ToString(),
        null => "Any",
    };

    /// <summary>Every Paid by this window holds - any sale, then the cycle's kinds - each saying what it is (<see cref="Label"/>) and whether it holds now.</summary>
    public IReadOnlyList<PaidByOption> PaidByOptions =>
    [
        ..PaidByCycle.Select(k => new PaidByOption(k, Label(k), k == PaidBy)),
    ];

    /// <summary>Pick a Paid by from the list (<see cref="PaidByOptions"/>).</summary>
    public IRelayCommand<PaidByOption> PickPaidByCommand =>
        _pickPaidBy ??= new RelayCommand<PaidByOption>(o => PaidBy = o?.Kind);

    private static readonly TenderKind?[] PaidByCycle = [null, TenderKind.Cash, TenderKind.Card, TenderKind.Check, TenderKind.GiftCard, TenderKind.StoreCredit, TenderKind.Layaway];

    // --- what the query and the list say back -------------------------------------

    /// <summary>What the typed numbers and dates did not meet.</summary>
    [ObservableProperty]
    public partial string Problem { get; private set; } = string.Empty;

    /// <summary>The candidate the previous and next move along.</summary>
    [ObservableProperty]
    public partial StoreSearchRow SelectedRow { get; set; }

    /// <summary>The count and the order under the boxes (<see cref="SaleSearchResult.Total"/>).</summary>
    [ObservableProperty]
    public partial string Summary { get; private set; } = string.Empty;

    /// <summary>The candidates, best match first.</summary>
    public ObservableCollection<StoreSearchRow> Rows { get; } = new();

    /// <summary>The query the boxes said at the last search.</summary>
    public SaleQuery Query { get; private set; } = new SaleQuery();

    // --- the answer ----------------------------------------------------------------

    /// <summary>The sale the cashier chose. Null with <see cref="NotFound"/> set, or null when the search was closed.</summary>
    public CompletedSale Chosen { get; private set; }

    /// <summary>True when the cashier went on without finding the sale.</summary>
    public bool NotFound { get; private set; }

    /// <summary>What got searched - the words and the boxes held - for the not-found and the empty lists.</summary>
    public string Searched
    {
        get
        {
            List<string> held = [];
            if (Query.Amount is { } amount) held.Add($"amount {Money.Format(amount)}");
            // The query keeps the words as they were typed, so they are trimmed here; a box
            // holding only spaces counts as nothing typed.
            if (Query.Words.Trim().Length > 0) held.Add($"words \"{Query.Words.Trim()}\"");
            if (Query.Invoice.Trim().Length > 0) held.Add($"invoice {Query.Invoice.Trim()}");
            if (Query.Vendor.Trim().Length > 0) held.Add($"vendor {Query.Vendor.Trim()}");
            return held.Count == 0 ? "nothing typed" : string.Join("; ", held);
        }
    }

    /// <inheritdoc />
    protected override string AcceptLabel => "Open";

    /// <inheritdoc />
    protected override bool CanAccept() => SelectedRow is not null;

    /// <inheritdoc />
    protected override IReadOnlyList<RailAction> BuildActions()
    {
        RailAction open = new("Enter", AcceptLabel,
            new AsyncRelayCommand(OpenAsync, CanAccept), NoReceipt ? RailTone.Normal : RailTone.Primary)
        {
            Help = NoReceipt ? "Opens the highlighted sale to look at its lines first; F9 there takes it back." : "Opens the highlighted sale to look at: F7 prints its receipt again, F9 takes a return from it where allowed.",
        };
        RailAction take = NoReceipt
            ? new("F9", "Return from this sale", new RelayCommand(Take, CanAccept), RailTone.Primary)
            {
                Help = "Takes goods back from the highlighted sale: the returns screen opens on it, as with the receipt.",
            }
            : null;
        RailAction goWithout = NoReceipt
            ? new("F6", "Not found: no-receipt return", new RelayCommand(GoWithout), RailTone.Caution)
            {
                Help = "The sale cannot be found: goes on to a return without it - the vendor, the item and why, approved with the admin PIN, and the admin chooses cash or store credit.",
            }
            : null;
        return
        [
            open,
            .. take is null ? [] : new[] { take },
            .. goWithout is null ? [] : new[] { goWithout },
            new RailAction("Alt+B", "Paid by", new RelayCommand(NextPaidBy), RailTone.Normal, false)
            {
                Help = "Goes round how the sale was paid - any, cash, card, check, gift card, store credit, layaway - to narrow the list.",
            },
            new RailAction("Alt+X", "Clear", new RelayCommand(Clear))
            {
                Help = "Empties every box and shows every sale again, newest first.",
            },
            new RailAction("Esc", NoReceipt ? "Back" : "Close", new RelayCommand(Cancel))
            {
                Help = NoReceipt ? "Back to the list of sales, with nothing done." : "Closes the store search.",
            },
            new RailAction("Up", "Previous", new RelayCommand(() => Move(-1)), RailTone.Normal, false)
            {
                Help = "Highlights the sale above.",
            },
            new RailAction("Down", "Next", new RelayCommand(() => Move(1)), RailTone.Normal, false)
            {
                Help = "Highlights the sale below.",
            },
            new RailAction("PageUp", "Page up", new RelayCommand(() => Move(-10)), RailTone.Normal, false)
            {
                Help = "Moves ten sales up.",
            },
            new RailAction("PageDown", "Page down", new RelayCommand(() => Move(10)), RailTone.Normal, false)
            {
                Help = "Moves ten sales down.",
            },
        ];
    }

    /// <summary>Closes with the sale as the answer - the one the cashier chose.</summary>
    public void Choose(CompletedSale sale)
    {
        ArgumentNullException.ThrowIfNull(sale);
        Chosen = sale;
        Close(true);
    }

    /// <summary>Steps the highlight <paramref name="by"/> rows, stopping at the ends rather than wrapping.</summary>
    public void Move(int by)
    {
        if (Rows.Count == 0) return;
        // With nothing highlighted, at is -1, so Down (+1) lands on the first row and Up (-1)
        // clamps to it as well.
        int at = SelectedRow is null ? -1 : Rows.IndexOf(SelectedRow);
        // Clamping means PageDown near the end stops on the last row; for example with 15 rows and
        // row 8 highlighted, +10 gives row 14.
        SelectedRow = Rows[Math.Clamp(at + by, 0, Rows.Count - 1)];
    }

    /// <summary>Loads the sales, corrections, vendors and types again and looks again; the boxes hold what they held, and the highlight stays where it can.</summary>
    public void Reload()
    {
        _sales = _s.Sales.Completed;
        _corrections = _s.Corrections.All();
        // An empty search lists every dealer; codes that occur more than once under
        // Dealer.CodeComparer keep only the first dealer's names, since ToDictionary throws on a
        // repeated key.
        _vendorNames = _s.Dealers.Search(string.Empty)
            .GroupBy(d => d.Code, Dealer.CodeComparer)
            .ToDictionary(g => g.Key, g => SaleSearch.VendorNames(g.First()), Dealer.CodeComparer);
        _types = _s.ItemTypes.All();
        Search(keepHighlight: true);
    }

    private void NextPaidBy()
    {
        // A PaidBy outside the cycle gives -1 here, and the next step lands on index 0, Any, just
        // as Layaway wraps round to Any.
        int at = Array.IndexOf(PaidByCycle, PaidBy);
        PaidBy = PaidByCycle[(at + 1) % PaidByCycle.Length];
    }

    private void Clear()
    {
        // Nine boxes and Paid by each call Search when they change; _quiet holds those back so
        // that the list is worked out once, from every box empty.
        _quiet = true;
        Words = AmountText = InvoiceText = FromText = ToText = VendorText = TypeText = CardText = InventoryText = string.Empty;
        PaidBy = null;
        _quiet = false;
        Search();
    }

    private async Task OpenAsync()
    {
        StoreSearchRow row = SelectedRow;
        if (row is null) return;
        // Without an open callback there is nothing to look at, so Enter chooses the sale, as F9
        // does.
        if (_open is null) { Take(); return; }
        InvoiceNumber was = row.Sale.Number;
        await _open(row.Sale);
        // Opening a sale can close this window, as when a return is taken from it; once Result is
        // set, the window is left as it is rather than loaded again.
        if (Result is not null) return;
        // The sale opened may have been corrected or returned while it was open, so the sales and
        // corrections are read again before the highlight is set back.
        Reload();
        // The invoice number is kept from before the reload, since the rows are all new objects
        // afterwards; if the sale has dropped out, the highlight Search chose stays.
        SelectedRow = Rows.FirstOrDefault(r => r.Sale.Number == was) ?? SelectedRow;
    }

    private void Take()
    {
        StoreSearchRow row = SelectedRow;
        if (row is not null)
        {
            Choose(row.Sale);
        }
    }

    private void GoWithout()
    {
        NotFound = true;
        Close(true);
    }

    /// <summary>The query the boxes say. Numbers and dates that do not parse are listed in <paramref name="problems"/>.</summary>
    private SaleQuery ReadQuery(List<string> problems)
    {
        decimal? amount = null;
        if (AmountText.Trim().Length > 0)
        {
            // Zero and negative amounts count as unreadable as well as text that does not parse,
            // and a good amount is rounded with Money.Round before it is matched.
            if (NumberText.TryDecimal(AmountText, out decimal dollars) && dollars > 0)
            {
                amount = Money.Round(dollars);
            }
            else
            {
                problems.Add("Type the amount as dollars and cents, like 45.00.");
            }
        }

        // The business date, rather than the calendar date, is what a day typed without a year is
        // read against.
        DateOnly today = BusinessDate.Today(_s.Clock);
        DateOnly? Day(string text, string which)
        {
            // An empty box means no limit on that side; only text that is there and does not parse
            // gets a problem added, and it too leaves that side open.
            if (text.Trim().Length == 0) return null;
            if (DailyCloseViewModel.ParseDay(text, today) is { } day) return day;
            problems.Add($"Type the {which} date like 9/21 or 2026-09-21.");
            return null;
        }

        DateOnly? from = Day(FromText, "first");
        DateOnly? to = Day(ToText, "last");
        string card = CardText.Trim();
        // Anything other than exactly four ASCII digits is reported and dropped, so the search
        // goes on with no card filter rather than matching nothing.
        if (card.Length > 0 && (card.Length != 4 || !card.All(char.IsAsciiDigit)))
        {
            problems.Add("The card's last four is four digits.");
            card = string.Empty;
        }
        return new SaleQuery
        {
            Words = Words, Invoice = InvoiceText, Amount = amount, From = from, To = to,
            Vendor = VendorText, Type = TypeText, Inventory = InventoryText, PaidBy = PaidBy, CardLastFour = card,
            SalesOnly = NoReceipt,
        };
    }

    private void Search() => Search(keepHighlight: false);

    private void Search(bool keepHighlight)
    {
        // Set while several boxes are written together, in the constructor and in Clear, so that
        // one search runs afterwards instead of one per box.
        if (_quiet) return;
        List<string> problems = [];
        Query = ReadQuery(problems);
        Problem = string.Join(" ", problems);
        // The search runs over the sales and corrections held since the last Reload, not over a
        // fresh read, so typing never reloads the store's data.
        SaleSearchResult found = SaleSearch.Find(_sales, _corrections, Query, _vendorNames, limit: 200, types: _types);
        // The number is taken before Rows.Clear, which can set SelectedRow to null through the
        // bound list.
        InvoiceNumber? selected = SelectedRow?.Sale.Number;
        Rows.Clear();
        foreach (SaleSearchHit hit in found.Hits)
        {
            Rows.Add(Row(hit));
        }
        // Rows are matched by invoice number, not by reference, because every search builds new
        // rows; when nothing matches, or the highlight is not kept, the first row is taken below.
        SelectedRow = keepHighlight ? Rows.FirstOrDefault(r => r.Sale.Number == selected) : null;
        SelectedRow ??= Rows.FirstOrDefault();
        // With an amount or words the list is ranked by how close each sale comes; with neither it
        // is by date, so the summary names whichever order is in use.
        string order = Query.Amount is not null || Query.Words.Trim().Length > 0 ? "closest first" : "newest first";
        // A total above the hits shown means the limit of 200 cut the list short, for example "The
        // best 200 of 1,350 found".
        Summary = found.Total switch
        {
            0 when NoReceipt => "Nothing found. Try fewer words, or only the amount - or F6 for a return without the sale.",
            0 => "Nothing found. Try fewer words, or Alt-X to start again.",
            1 => "1 found.",
            _ when found.Total > found.Hits.Count => string.Create(CultureInfo.InvariantCulture, $"The best {found.Hits.Count} of {found.Total:N0} found, {order} - type more to narrow it."),
            _ => string.Create(CultureInfo.InvariantCulture, $"{found.Total:N0} found, {order}."),
        };
        RefreshActions();
    }

    private StoreSearchRow Row(SaleSearchHit hit)
    {
        CompletedSale sale = hit.Sale;
        // The corrections that belong to this invoice give each line the description it now has; a
        // return's lines show the description they were saved with.
        List<SaleCorrection> edits = _corrections.Where(c => c.Invoice == sale.Number).ToList();
        List<string> described = sale.Lines
            .Select(l => sale.IsReturn ? l.Description : SaleCorrection.DescriptionOf(l, edits))
            .ToList();
        // Two descriptions at most fit the row; for example five lines show the first two and "+3
        // more".
        string lines = string.Join(", ", described.Take(2)) + (described.Count > 2 ? $" +{described.Count - 2} more" : string.Empty);
        // A return's row puts the hit's kind first, and empty parts are dropped so that no stray
        // "; " is left.
        string why = string.Join("; ", new[] { sale.IsReturn ? hit.Kind : string.Empty, hit.Why }.Where(w => w.Length > 0));
        // The date uses the invariant culture so that day and month names read the same on any
        // machine.
        return new StoreSearchRow(hit, hit.NumberText, sale.CompletedAt.LocalDateTime.ToString("ddd dd MMM yyyy h:mm tt", CultureInfo.InvariantCulture), sale.StationName, lines, SaleText.PaidShort(sale), Money.Format(sale.Totals.Total), why);
    }

    partial void OnWordsChanged(string value) => Search();

    partial void OnAmountTextChanged(string value) => Search();

    partial void OnInvoiceTextChanged(string value) => Search();

    partial void OnFromTextChanged(string value) => Search();

    partial void OnToTextChanged(string value) => Search();

    partial void OnVendorTextChanged(string value) => Search();

    partial void OnTypeTextChanged(string value) => Search();

    partial void OnCardTextChanged(string value) => Search();

    partial void OnInventoryTextChanged(string value) => Search();

    partial void OnPaidByChanged(TenderKind? value) => Search();

    /// <summary>
    /// The Enter and F9 actions depend on a row being highlighted, so their enabled state is worked
    /// out again whenever the highlight changes.
    /// </summary>
    partial void OnSelectedRowChanged(StoreSearchRow value) => RefreshActions();
}
