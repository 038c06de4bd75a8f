using System.Globalization;
using JalmeTia.Core;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Email;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Data;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Reports;
using CommunityToolkit.Mvvm.Input;

namespace JalmeTia.ViewModels.DealerAccounts;

/// <summary>
/// The year's 1099s. F7 prints each vendor's Copy B for their own return. F8 keeps the list of
/// who goes to the IRS as a CSV for filing software. F4 from the list shows the Form 1096
/// worksheet that goes with a paper filing. Nothing here files anything: filing is each
/// merchant's.
/// </summary>
public sealed class Form1099ViewModel : PrintedReportViewModel
{
    /// <summary>The page the screen is on. On a vendor's page, 0 is Copy B (for the vendor),
    /// 1 is Copy 2 (for their state return) and 2 is the payer's file copy. The file copy can
    /// hold the recipient's tax ID in full for the shop's records: Shift+F4, admin PIN, and
    /// recorded. On the list, 0 is the list and 1 is the Form 1096 worksheet.</summary>
    private int _page;

    /// <summary>Which vendor's page the screen is on; -1 is the list.</summary>
    private int _vendor = -1;

    /// <summary>The recipient's tax ID in full, for the payer's file copy. It opens only on the
    /// admin PIN and is dropped when the page turns.</summary>
    private string? _fullTin;
    /// <summary>
    /// Set when the admin PIN was given but the tax ID could not be opened on this register. It
    /// tells that case apart from "not yet asked".
    /// </summary>
    private bool _fullTinUnopened;

    /// <summary>What the CSV export did: where it was saved, or why it was not. Nothing is sent
    /// anywhere.</summary>
    public string ExportStatus { get; private set; } = string.Empty;

    /// <summary>What the last print, record or full tax ID request said. Empty until
    /// then.</summary>
    public string IssueStatus { get; private set; } = string.Empty;

    public Form1099ViewModel(RegisterServices services)
        : base(services)
    {
        var today = BusinessDate.Today(services.Clock);
        ThisYear = today.Year;
        // From January to April the screen opens on the year that just ended.
        Year = DefaultYear(today);
        // Refresh sets Current, which the vendor, copy and action properties read, so it runs
        // before the screen is used.
        Refresh();
    }

    /// <summary>The newest year the screen can show: this one.</summary>
    public int ThisYear { get; }

    /// <summary>The tax year the figures are for.</summary>
    public int Year { get; private set; }

    /// <summary>The printed copies and the list are built from the same figures, so who gets a
    /// 1099 on screen is who gets one on paper.</summary>
    public JalmeTia.Core.Reporting.Year1099 Current { get; private set; } = null!;

    /// <summary>The vendor's page the screen is on, or null on the list.</summary>
    public Vendor1099? Vendor => _vendor >= 0 && _vendor < Current.Vendors.Count
        ? Current.Vendors[_vendor]
        : null;

    /// <summary>The copy the screen is on, when it is on a vendor's page. Each copy goes to
    /// its recipient or to the state, or stays in the payer's file.</summary>
    public Form1099Copy? Copy => Vendor is null ? null : (Form1099Copy)_page;

    /// <summary>True on the worksheet. The Form 1096 summary is the second page of the list.
    /// It belongs to no single vendor, so it shows no status, amount or issue marking.</summary>
    public bool ShowingWorksheet => Vendor is null && _page == 1;

    /// <summary>The vendor's 1099 compared with what was issued for it before. It gives what
    /// the page says when the figures changed since then, what the copies now go out as, and
    /// how the record reads.</summary>
    public Form1099Standing? Standing { get; private set; }

    public override string Title => "1099s at year end";

    /// <summary>The year to open on. In the first four months of a year, it is the year that
    /// ended the December before.</summary>
    /// <param name="today">Today.</param>
    public static int DefaultYear(DateOnly today) =>
        today.Month > 4 ? today.Year : today.Year - 1;

    private DealerAccountSettings Settings => Services.Settings.Store.DealerAccounts;

    /// <summary>The payer's tax ID, as set for the register, or null when it is not set.</summary>
    private string? PayerTin => Settings.Form1099.PayerTin;

    /// <summary>Who files: the shop's own names and address on the copies, and its phone.</summary>
    private Form1099Payer Payer => Form1099Payer.Of(Services.Settings.Store);

    /// <summary>The list is for the whole shop; a vendor's copy is for that vendor only.</summary>
    protected override bool ShopWide => Vendor is null;

    protected override IEnumerable<RailAction> ChoiceActions() =>
    [
        new RailAction("F2", "Previous year",
            new RelayCommand(() => SetYear(Year - 1), () => !IsPrinting), RailTone.Normal, true, null)
        {
            Help = "The year before.",
        },
        new RailAction("F3", "Next year",
            new RelayCommand(() => SetYear(Year + 1), () => !IsPrinting && Year < ThisYear),
            RailTone.Normal, true, null)
        {
            Help = "The year after, up to this one.",
        },
        new RailAction("F4", "Copy / page",
            new RelayCommand(NextPage, () => !IsPrinting), RailTone.Normal, true, null)
        {
            Help = "On a vendor's page: their Copy B (for the vendor), Copy 2 (for their state "
                + "return) and the payer's file copy in turn. On the list: the list, then the "
                + "Form 1096 worksheet.",
        },
        new RailAction("Shift+F4", "Payer's copy, full tax ID",
            new AsyncRelayCommand(OpenFullTinAsync,
                () => !IsPrinting && Vendor?.Tax?.HasTaxId == true),
            RailTone.Normal, false, "Shift-F4")
        {
            Help = "On a vendor's page: the payer's file copy with their tax ID in full, for the "
                + "shop's records - always the admin PIN, and recorded. Never on the vendor's copies.",
        },
        new RailAction("F6", "Next vendor",
            new RelayCommand(() => Turn(1), () => !IsPrinting), RailTone.Normal, true, null)
        {
            Help = "Shows the next vendor's Copy B (the tax ID truncated). After the last, the "
                + "list again.",
        },
        new RailAction("Shift+F6", "Previous vendor",
            new RelayCommand(() => Turn(-1), () => !IsPrinting), RailTone.Normal, false, "Shift-F6")
        {
            Help = "Shows the previous vendor's Copy B.",
        },
        new RailAction("F7", "Print and record",
            new AsyncRelayCommand(IssueAsync, () => !IsPrinting && !Removed
                && Vendor is { } one && Issuable(one) is null),
            RailTone.Normal, true, null)
        {
            Help = "On a vendor's page: prints their Copy B and Copy 2 and records them as issued - "
                + "CORRECTED when the figures changed since the last one (admin PIN).",
        },
        new RailAction("Shift+F7", "Print and record all",
            new AsyncRelayCommand(IssueAllAsync,
                () => !IsPrinting && !Removed && Current.ToFile.Count > 0),
            RailTone.Normal, false, "Shift-F7")
        {
            Help = "Prints Copy B for every vendor who gets a 1099 and is not issued yet or changed "
                + "since, and records each as issued (admin PIN).",
        },
        new RailAction("F8", "Export CSV",
            new RelayCommand(Export, () => !IsPrinting), RailTone.Normal, true, null)
        {
            Help = "Saves the 1099s to file as a CSV for filing software, in the Exports folder "
                + "named on screen - the tax IDs masked.",
        },
        new RailAction("Shift+F8", "CSV with tax IDs",
            new AsyncRelayCommand(ExportFullAsync, () => !IsPrinting), RailTone.Normal, false, "Shift-F8")
        {
            Help = "Saves the CSV with each vendor's full tax ID, for filing software that needs "
                + "them - always the admin PIN, and recorded. Delete the file once the 1099s are "
                + "filed.",
        },
    ];

    public void Refresh()
    {
        Current = Services.DealerBook.Form1099(Year);
        // Keeps the vendor index inside the new figures when vendors drop out. With no vendors,
        // Count - 1 is -1, which is the list.
        _vendor = Math.Min(_vendor, Current.Vendors.Count - 1);
        ShowPage();
    }

    private void SetYear(int year)
    {
        // Year is not clamped here. F3's CanExecute keeps it at or below ThisYear, and F2 has no
        // lower bound.
        Year = year;
        // A new year has a different vendor list, so the screen goes back to the list and the old
        // statuses and full ID are cleared.
        _vendor = -1;
        _page = 0;
        ExportStatus = string.Empty;
        IssueStatus = string.Empty;
        DropFullTin();
        Refresh();
    }

    /// <summary>The email goes to the one vendor the screen is on. The list is not one vendor's
    /// account, and what goes is their copy, addressed to the payee.</summary>
    protected override ReportMailing? Mailing =>
        Vendor is { } v
            ? ReportMailing.ForVendor("form1099", Title, v.DealerCode,
                Services.Dealers.Find(v.DealerCode)?.Email)
            : base.Mailing;

    protected override ReportDocument? EmailDocument =>
        Vendor is { } v && (Standing is { } standing)
            ? Form1099Copies.Copy(standing.Current(Current, v), Payer,
                Form1099Copy.B, null, null, true)
            : null;

    private void Turn(int by)
    {
        int steps = Current.Vendors.Count + 1;
        // Walks a ring of Count + 1 stops where stop 0 is the list (-1) and stop k is vendor k-1.
        // The double modulo keeps a negative step positive. With 3 vendors, steps is 4: from the
        // list (-1) going back gives ((0 - 1) % 4 + 4) % 4 - 1 = 2, the last vendor. From the last
        // vendor going forward gives (4 % 4) - 1 = -1, the list again.
        _vendor = ((_vendor + 1 + by) % steps + steps) % steps - 1;
        _page = 0;
        IssueStatus = string.Empty;
        // The full tax ID is for one vendor's payer copy only, so any page turn forgets it.
        DropFullTin();
        ShowPage();
    }

    private void NextPage()
    {
        // Copy B, Copy 2 and the payer's file copy on a vendor's page; list and
        // worksheet on the list.
        _page = (_page + 1) % (Vendor is null ? 2 : 3);
        IssueStatus = string.Empty;
        // Moving off the payer's file copy forgets the full tax ID, so Copy B and Copy 2 never
        // carry it.
        DropFullTin();
        ShowPage();
    }

    private void DropFullTin()
    {
        _fullTin = null;
        _fullTinUnopened = false;
    }

    /// <summary>Why this vendor's copies cannot be printed now, or null when they can. The
    /// reasons are that no 1099 is due for them, or that no tax ID is on file.</summary>
    private string? Issuable(Vendor1099 vendor)
    {
        if (!Current.Files(vendor))
        {
            // A vendor below the threshold may still have an earlier issue on record. That one is
            // named so a correction can be considered, since nothing here prints a zero form for
            // them.
            var last = Form1099Standing.For(Services.Form1099Issues.All(), Current, vendor).Last;
            return last is null
                ? "No 1099 is due for them: nothing to issue."
                : $"No 1099 is due for them now, but one was issued ({last.Said}): ask your "
                    + "accountant whether to correct it (a CORRECTED form, through your filing "
                    + "software).";
        }

        return !(vendor.Tax?.HasTaxId == true)
            ? "No tax ID on file: get their W-9 before issuing a 1099."
            : null;
    }

    private void ShowPage()
    {
        var store = Services.Settings.Store;
        var year = Current;
        string? phone = Settings.Form1099.Phone;
        // The merchant fills these in themselves; they are never invented.
        string? payer = PayerTin;
        ReportDocument document;
        var figures = new List<ReportFigure>
        {
            new("Year", Year.ToString(CultureInfo.InvariantCulture)),
            new("Form", $"{year.FormName}, box {year.Form.BoxNumber}"),
        };
        string scope;
        if (Vendor is { } vendor)
        {
            // Standing is kept for the email document and the F7 wording. It is recomputed on
            // every redraw so it follows issues just recorded.
            var standing = Standing = Form1099Standing.For(
                Services.Form1099Issues.All(), year, vendor);
            var copy = (Form1099Copy)_page;
            List<string> note =
            [
                ..Form1099Reports.Record(year, vendor),
                standing.History + ".",
            ];
            if (copy == Form1099Copy.Payer)
            {
                note.Add(_fullTin is not null
                    ? "The recipient's TIN is shown in full (admin PIN): keep this copy safe, and "
                        + "shred it when no longer needed."
                    : _fullTinUnopened
                        ? "The recipient's TIN was sealed on another register and cannot be opened "
                            + "here: masked."
                        : "The recipient's TIN is masked: Shift+F4 with the admin PIN shows it in "
                            + "full on this copy.");
            }

            document = Form1099Copies.Copy(standing.Current(year, vendor), Payer, copy,
                copy == Form1099Copy.Payer ? _fullTin : null, note);
            figures.Add(new ReportFigure("Status", year.Status(vendor), Emphasis: true));
            figures.Add(new ReportFigure("Amount", Money.Format(vendor.Paid)));
            // A new or changed form is shown as a warning, because paper already issued no longer
            // matches the figures.
            figures.Add(new ReportFigure("Issued", standing.History, false, standing.Said,
                standing.Change is Form1099Change.Amount or Form1099Change.NameTinOrForm
                    ? FigureTone.Caution
                    : FigureTone.Plain));
            scope = $"{vendor.DealerCode}'s {CopyName(copy)} ({_vendor + 1} of {year.Vendors.Count})";
            string? issuable = Issuable(vendor);
            if (issuable is not null)
            {
                scope += ". " + issuable;
            }
        }
        else
        {
            // Cleared on the list, so the email document is null there.
            Standing = null;
            // The worksheet is the second page of the list only. It is not any one vendor's
            // earnings, and nothing printed on it depends on one.
            document = ShowingWorksheet
                ? Form1099Copies.Worksheet1096(year, Payer, Services.Clock.Now,
                    Services.Settings.Station.StationName)
                : Form1099Reports.List(year, store.StoreName, store.AddressLines, PayerTin,
                    Services.Clock.Now, Services.Settings.Station.StationName);
            figures.Add(new ReportFigure("Threshold",
                Money.Format(year.Threshold) + " or more"
                + (Settings.Form1099.Threshold is null ? " (the IRS's)" : string.Empty)));
            figures.Add(new ReportFigure("Vendors paid", year.Vendors.Count.ToString(CultureInfo.InvariantCulture)));
            figures.Add(new ReportFigure("1099s to file", year.ToFile.Count.ToString(CultureInfo.InvariantCulture),
                Emphasis: true));
            figures.Add(new ReportFigure("They come to", Money.Format(year.TotalToFile)));
            figures.Add(new ReportFigure("No tax ID on file", year.MissingTin.Count.ToString(CultureInfo.InvariantCulture),
                Emphasis: year.MissingTin.Count > 0));
            var issued = Services.Form1099Issues.All();
            figures.Add(new ReportFigure("Copies issued",
                year.ToFile.Count(v => Form1099Standing.For(issued, year, v).Change
                    != Form1099Change.NotIssued).ToString(CultureInfo.InvariantCulture)));
            figures.Add(new ReportFigure("Filing",
                year.ToFile.Count >= 10
                    ? "electronically (10 or more)"
                    : "electronically, or on the IRS's forms",
                Note: "Copy A and Form 1096 are red-ink forms that cannot be printed on plain "
                    + "paper: order them from the IRS, or file electronically (IRIS, or your "
                    + "filing software with the CSV)."));
            scope = ShowingWorksheet ? "the Form 1096 worksheet (not for filing)" : "the list";
        }

        // A missing payer tax ID is flagged but does not block printing here.
        figures.Add(new ReportFigure("Store's tax ID", payer ?? "not set (Settings, Vendor accounts)",
            payer is null));
        figures.Add(new ReportFigure("Phone for 1099 questions", phone ?? "not set (Settings, Vendor accounts)",
            phone is null, string.Empty, phone is null ? FigureTone.Danger : FigureTone.Plain));

        // One status line however it is worked out, each on its own sentence.
        string result = string.Join(" ", new[] { ExportStatus, IssueStatus }.Where(s => s.Length > 0));
        Show(document, figures,
            (result.Length > 0 ? result + " " : string.Empty)
                + $"{year.FormName} for {Year}: showing {scope.TrimEnd('.')}. "
                + "F4 the copies, F6 each vendor, F7 prints and records, F8 saves the CSV, F9 prints."
                + (phone is null ? " The copies need a phone for 1099 questions: Settings, Vendor accounts." : string.Empty)
                + " Nothing is filed from here.");
        RefreshActions();
    }

    private static string CopyName(Form1099Copy copy) => copy switch
    {
        Form1099Copy.B => "Copy B",
        Form1099Copy.Two => "Copy 2",
        _ => "payer's file copy",
    };

    /// <summary>Opens the recipient's tax ID for the shop's file copy. It needs the admin PIN
    /// and is written to the log under the operator's name. The copy is then on screen and
    /// can be printed.</summary>
    private async Task OpenFullTinAsync()
    {
        if (Vendor is not { } vendor)
        {
            return;
        }

        AuthorizationResult auth = await Services.Authorization.RequireAsync(Permission.DealerTaxId,
            $"Show vendor {vendor.DealerCode}'s full tax ID on the {Year} 1099 payer's copy");
        // The full ID belongs on the payer's file copy only, so the screen moves there whatever
        // the PIN outcome. The old ID is dropped before the check so a refusal never leaves one
        // showing.
        _page = 2;
        DropFullTin();
        // Authorisation alone is not enough here: an operator's own rights without the admin PIN
        // still leaves the ID masked.
        if (!auth.Granted || !auth.AdminPinEntered)
        {
            IssueStatus = auth.Granted
                ? "The full tax ID needs the admin PIN: the copy shows it masked."
                : auth.Refusal ?? "Not allowed: the copy shows it masked.";
            ShowPage();
            return;
        }

        _fullTin = TaxId.Open(vendor.Tax, Services.Secrets);
        // A null from Open with a tax ID on file means it was sealed on another register. This
        // flag lets the file copy say so instead of offering Shift+F4 again.
        _fullTinUnopened = _fullTin is null;
        string line = string.Create(CultureInfo.InvariantCulture,
            $"showed vendor {vendor.DealerCode}'s full tax ID on the {Year} 1099 payer's file copy - "
            + $"by {auth.Operator.Name}, admin PIN");
        Services.Log.Write("Vendors", line);
        Services.RecordSecurity(line);
        IssueStatus = _fullTin is not null
            ? "The payer's file copy shows the tax ID in full: F9 prints it. Keep it safe; it is "
                + "never emailed."
            : "1 tax ID was sealed on another register and could not be opened here: the copy "
                + "shows it masked.";
        ShowPage();
    }

    private async Task IssueAsync()
    {
        // Checked again because the command's CanExecute may be stale by the time it runs, for
        // example after figures changed.
        if (Vendor is not { } vendor || Issuable(vendor) is not null)
        {
            return;
        }

        AuthorizationResult auth = await Services.Authorization.RequireAsync(
            Permission.DealerAccounts,
            $"Print and record vendor {vendor.DealerCode}'s {Current.FormName} for {Year}");
        if (!auth.Granted)
        {
            IssueStatus = auth.Refusal ?? "Not allowed: nothing was printed.";
            ShowPage();
            return;
        }

        // Copy B and Copy 2 leave the office: the vendor's and the state's.
        IsPrinting = true;
        try
        {
            (_, string summary) = await IssueOneAsync(vendor,
                [Form1099Copy.B, Form1099Copy.Two], auth);
            IssueStatus = summary;
        }
        finally
        {
            IsPrinting = false;
        }

        ShowPage();
    }

    private async Task IssueAllAsync()
    {
        AuthorizationResult auth = await Services.Authorization.RequireAsync(
            Permission.DealerAccounts,
            $"Print and record the {Current.FormName}s for {Year}");
        if (!auth.Granted)
        {
            IssueStatus = auth.Refusal ?? "Not allowed: nothing was printed.";
            ShowPage();
            return;
        }

        int done = 0;
        int already = 0;
        int noTaxId = 0;
        string? stopped = null;
        IsPrinting = true;
        try
        {
            // The issue record is read once before the loop. Each vendor appears once in ToFile,
            // so records added during the run do not change later decisions.
            var issued = Services.Form1099Issues.All();
            foreach (var vendor in Current.ToFile)
            {
                // Vendors on the filing list without a tax ID are counted, not printed, matching
                // the check F7 makes on a single page.
                if (vendor.Tax?.HasTaxId != true)
                {
                    noTaxId++;
                    continue;
                }
                // Those already issued as they stand are not printed again: a reprint is one
                // vendor's, on that vendor's page.
                if (Form1099Standing.For(issued, Current, vendor).Change
                    == Form1099Change.Same)
                {
                    already++;
                    continue;
                }

                (bool printed, string summary) = await IssueOneAsync(vendor,
                    [Form1099Copy.B], auth);
                // Stopping here keeps the printer queue and the record in step: no later vendor is
                // printed after one that failed.
                if (!printed)
                {
                    // A failure stops the run: that vendor is not recorded, and the ones after
                    // are not printed.
                    stopped = summary;
                    break;
                }

                done++;
            }
        }
        finally
        {
            IsPrinting = false;
        }

        IssueStatus = $"Printed and recorded {done} Copy B"
            + (done == 1 ? string.Empty : "s") + "."
            + (already > 0 ? $" {already} already issued as they stand: not printed again "
                + "(F7 on their page reprints)." : string.Empty)
            + (noTaxId > 0 ? $" {noTaxId} with no tax ID on file: get their W-9 first." : string.Empty)
            + (stopped is null ? string.Empty : " Stopped: " + stopped);
        ShowPage();
    }

    /// <summary>Prints one vendor's copies and, only when every one of them printed, records
    /// what is now on paper: nothing is filed and nothing is emailed from here.</summary>
    /// <param name="vendor">The vendor.</param>
    /// <param name="copies">Which copies to print.</param>
    /// <param name="auth">The PIN the run was authorised on.</param>
    /// <returns>(true, the notice to show), or (false, why nothing more was printed).</returns>
    private async Task<(bool, string)> IssueOneAsync(Vendor1099 vendor,
        IReadOnlyList<Form1099Copy> copies, AuthorizationResult auth)
    {
        var standing = Form1099Standing.For(Services.Form1099Issues.All(), Current, vendor);
        var now = Services.Clock.Now;
        // The statements the standing calls for: each of the copies is printed for each.
        var statements = standing.Next(Current, vendor, DateOnly.FromDateTime(now.DateTime));
        var printer = Services.Devices.ReportPrinter;
        foreach (var statement in statements)
        {
            foreach (var copy in copies)
            {
                var receipt = await printer.PrintAsync(Marked(Form1099Copies.Copy(
                    statement, Payer, copy)));
                // This returns before anything is recorded, so a partly printed vendor stays
                // unrecorded and F7 prints them all again.
                if (!receipt.Succeeded)
                {
                    return (false, $"{vendor.DealerCode}'s {CopyName(copy)} did not print: "
                        + $"{receipt.Message} Nothing was recorded for them; try again.");
                }
            }
        }

        // "reprinted" is fixed from the standing taken before printing. The record and the log say
        // which one this was.
        string how = (standing.Change == Form1099Change.Same ? "reprinted " : "printed ")
            + string.Join(" and ", copies.Select(CopyName));
        var records = statements.Select(s =>
            Form1099Issued.Of(s, vendor.VendorId, how, auth.Operator.Name,
                auth.AdminPinEntered, Services.Settings.Station.RegisterNumber, now)).ToList();
        // The copies are already at the printer: whether the record lands is a second failure
        // to say, not to hide behind the first. Recorded once for all of them.
        try
        {
            // The records go in as one call after every copy printed. If the register is behind,
            // the copies exist on paper but not in the record, and the caller is told to print
            // again.
            Services.Form1099Issues.Record(records);
        }
        catch (RegisterBehindException exception)
        {
            return (false, $"{vendor.DealerCode}'s copies printed, but they are not recorded: "
                + $"{exception.Message} Print them again to record them.");
        }

        foreach (Form1099Issued issuedAs in records)
        {
            Services.Log.Write("Vendor accounts",
                $"1099 issued: {issuedAs.VendorCode} {Current.FormName} {Year} "
                + $"{Money.Format(issuedAs.Amount)}"
                + (issuedAs.Corrected ? " CORRECTED" : string.Empty)
                + $" - {how} - by {auth.Operator.Name}"
                + (auth.AdminPinEntered ? ", admin PIN" : string.Empty));
        }

        string notice = standing.Change switch
        {
            Form1099Change.NameTinOrForm =>
                $"Printed and recorded {vendor.DealerCode}'s two forms: the CORRECTED one with 0.00 "
                + "and the new original. File both with the IRS.",
            Form1099Change.Amount =>
                $"Printed and recorded {vendor.DealerCode}'s CORRECTED copy. File the correction "
                + "with the IRS too.",
            Form1099Change.Same =>
                $"Printed {vendor.DealerCode}'s copies again and recorded the reprint.",
            _ => $"Printed and recorded {vendor.DealerCode}'s copies as issued.",
        };
        return (true, notice);
    }

    /// <summary>The CSV's file name, which says when the file holds the full tax IDs.</summary>
    private string FileName(bool full) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{Current.Form.ShortName} {Year}{(full ? " - CONTAINS FULL TAX IDS" : string.Empty)}.csv");

    private void Export()
    {
        // The masked list: no tax ID is opened, so every tax ID is masked. The full-ID file
        // is the separate Shift+F8 export below.
        Save(FileName(false), Form1099Reports.Csv(Current, PayerTin));
        ShowPage();
    }

    /// <summary>The fuller file for filing software that needs the recipient's tax ID on the
    /// CSV. It holds every vendor's tax ID in full, so it always needs the admin PIN and is
    /// logged. The status then says it holds tax IDs and asks for it to be deleted once
    /// filed.</summary>
    private async Task ExportFullAsync()
    {
        AuthorizationResult auth = await Services.Authorization.RequireAsync(
            Permission.DealerTaxId, $"Save the {Year} 1099 CSV with the vendors' full tax IDs");
        if (!auth.Granted || !auth.AdminPinEntered)
        {
            ExportStatus = auth.Granted
                ? "The full tax IDs need the admin PIN: nothing was saved."
                : auth.Refusal ?? "Not allowed: nothing was saved.";
            ShowPage();
            return;
        }

        // A tax ID another register sealed against its own key opens no more here than on a
        // printed copy: the masked one goes into the file, and they are counted.
        int couldNotOpen = Current.ToFile.Count(v => v.Tax?.HasTaxId == true
            && TaxId.Open(v.Tax, Services.Secrets) is null);
        string? note = couldNotOpen == 0 ? null
            : string.Create(CultureInfo.InvariantCulture, $" {couldNotOpen} tax ID"
                + $"{(couldNotOpen == 1 ? " was" : "s were")}"
                + $" sealed on another register and could not be opened here: masked in the file.");
        // Only a saved file is logged as a full-ID export. A failed save returns null and logs
        // nothing extra.
        string? path = Save(FileName(true),
            Form1099Reports.Csv(Current, PayerTin, v => TaxId.Open(v.Tax,
                Services.Secrets)), note);
        if (path is not null)
        {
            string line = string.Create(CultureInfo.InvariantCulture, $"saved the {Year} 1099 "
                    + $"CSV with full tax IDs ({Current.ToFile.Count} vendors) as "
                    + $"{Path.GetFileName(path)} - by {auth.Operator.Name}, admin PIN");
            Services.Log.Write("Vendors", line);
            Services.RecordSecurity(line);
            // Save already set ExportStatus; this appends the warning only after a successful
            // full-ID save.
            ExportStatus += " It holds tax IDs in full: delete it once the 1099s are filed.";
        }
        ShowPage();
    }

    /// <summary>Writes a 1099 file to the Exports folder and says where on screen.</summary>
    private string? Save(string name, string csv, string? note = null)
    {
        try
        {
            string path = Services.Exports.Save(name, csv);
            // The note, when given, already starts with a space and follows the sentence directly.
            ExportStatus = $"Saved {Path.GetFileName(path)} in {Path.GetDirectoryName(path)}.{note}";
            Services.Log.Write("Vendor accounts", "1099 figures exported: " + Path.GetFileName(path));
            return path;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ExportStatus = "The CSV was not saved: " + exception.Message;
            return null;
        }
    }
}
