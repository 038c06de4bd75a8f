/*
 * Writes back-office records through one SqliteStores, closes it, opens the same file again and
 * reads them back through RegisterServices built on it. One test posts April's settlement in May,
 * prints checks from 1001, voids 1002, records a 1099 issue and adds a time-clock employee who
 * punches in. The other records a day's float, closing count, Z report and End of Day with no
 * cashier. Both end by having a second register pull every entry and asserting that none is
 * refused for good.
 */
using JalmeTia.Core;
using JalmeTia.Core.Checks;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Security;
using JalmeTia.Data;
using JalmeTia.Data.InMemory;
using JalmeTia.Data.Security;
using JalmeTia.Data.Sqlite;
using JalmeTia.Devices.Fakes;
using JalmeTia.ViewModels;
using JalmeTia.ViewModels.Reports;

namespace JalmeTia.Tests.ViewModels;

/// <summary>The back office's records kept in the database and read back by the register over it. The
/// register is not activated on the vendor's site, so it records nothing itself: they are kept through the
/// database's own stores and books.</summary>
public sealed class BackOfficeDatabaseTests : IDisposable
{
    /// <summary>
    /// April 2026 is the month that is sold in and then settled once the clock has moved to May.
    /// </summary>
    private static readonly BillingMonth April = new(2026, 4);
    private readonly string _folder = Directory.CreateTempSubdirectory("office-db-").FullName;
    /// <summary>
    /// Starts on 15 April so sales fall in April; tests move it on, and Open and Register read it
    /// through lambdas or the clock itself.
    /// </summary>
    private readonly DialogScript.Clock _clock = new(new DateTimeOffset(2026, 4, 15, 12, 0, 0, TimeSpan.Zero));

    /// <summary>
    /// Each call opens the same register.db as station 1 on the shared clock, so a second using
    /// block reads what the first one wrote.
    /// </summary>
    private SqliteStores Open() =>
        SqliteStores.Open(Path.Combine(_folder, "register.db"), 1, 0, SampleData.Store, FakePlugins.Configuration(), () => _clock.Now);

    private RegisterServices Register(SqliteStores stores) =>
        RegisterServices.Simulated(new DialogScript(), _clock, pinIterations: 1000, salesHistory: false).OnDatabase(stores);

    /// <summary>What the shop's other register refuses of this one's records when it pulls them all.</summary>
    private IReadOnlyList<string> RefusedElsewhere(SqliteStores stores)
    {
        // A second register in its own file applies every entry of this one; each entry refused
        // for good becomes "kind: why", so a failed assertion shows the cause.
        using var other = PosDatabase.Open(Path.Combine(_folder, "register2.db"), 2, () => _clock.Now);
        return [.. other.Apply(stores.Database.AllEntries()).RefusedForGood.Select(r => r.Entry.Kind + ": " + r.Why)];
    }

    private CompletedSale Sell(SqliteStores stores, decimal price)
    {
        var invoice = new Invoice(0m);
        invoice.AddLine(InvoiceLine.Create("ALJE0", "ART", "Figurine", 1, price), _clock.Now);
        return stores.Sales.Complete(invoice, new Settlement(price, price, 0m, null, []), _clock.Now, stores.Settings.Station.StationName);
    }

    [Fact]
    public void The_month_end_its_checks_a_spoiled_sheet_a_1099_and_a_punch_read_back_when_the_database_opens_again()
    {
        using (var stores = Open())
        {
            stores.SeedSampleDataIfEmpty(BusinessDate.Of(_clock.Now), withDealerSales: false, withSalesHistory: false);
            // The keyring wraps the company data key for this machine; it seals ALJE0's tax id and
            // is handed to the time clock.
            var secrets = new CompanyKeyring(KeyWrappers.ForThisMachine(), stores.CompanyDataKey);
            // ALJE0 gets a sealed SSN so a 1099 can be made for it.
            stores.Dealers.Save(stores.Dealers.Find("ALJE0")! with { Tax = TaxId.Seal(new DealerTaxInfo(), TaxIdKind.Ssn, "123-45-6789", secrets) });
            // The April sale of 3000 gives ALJE0 the amount that the settlement, the checks and
            // the 1099 below rest on.
            Sell(stores, 3000m);
            var timeClock = new TimeClockDesk(stores.TimeClock, new PinVault(new InMemoryCredentialStore(), _clock, iterations: 1000),
                () => _clock.Now, () => (1, "Register 1"), () => stores.Settings.Store.TimeClock, iterations: 1000, secrets: secrets);
            // Adding an employee takes an admin's authorization, given here as the station itself.
            timeClock.AddEmployee("Robin", "4821", AuthorizationResult.AllowedByAdmin(Operator.Station("Register 1")));
            Assert.True(timeClock.Punch("4821").Punched);

            // Moved to 12 May so April is over before it is settled.
            _clock.Now = new DateTimeOffset(2026, 5, 12, 12, 0, 0, TimeSpan.Zero);
            var book = new DealerAccountBook(stores.DealerAccounts, stores.Booths, stores.Sales, stores.Dealers, stores.Corrections,
                () => stores.Settings.Store, stores.Checks, stores.CommissionHistory, stores.EndOfDays.Locks);
            var by = new PostedBy(_clock.Now, "Register 1", Operator.Station("Register 1"), AdminPinEntered: true);
            book.PostSettlement(book.PreviewSettlement(April, by), string.Empty, by);
            // Checks are numbered from 1001; 1002 is voided as spoiled, and after reopening 1001
            // is the one check still due for April.
            book.PrintChecks(April, 1001, by);
            book.VoidCheck(1002, "Spoiled in the printer", by);
            var year = book.Form1099(2026);
            // Exactly one vendor is to be filed for 2026, and its statement is recorded as issued.
            var vendor = Assert.Single(year.ToFile);
            stores.Form1099Issues.Record([Form1099Issued.Of(Form1099Statement.Of(year, vendor), vendor.VendorId, "printed Copy B", "Owner", true, 1, _clock.Now)]);
        }

        using (var stores = Open())
        {
            var s = Register(stores);
            Assert.Equal(1001, Assert.Single(s.DealerBook.ChecksDue(April)).Number);
            Assert.Equal(CheckState.Voided, s.DealerBook.CheckRegister().StateOf(1002));
            Assert.Equal("ALJE0", Assert.Single(s.Form1099Issues.All()).VendorCode);
            Assert.Equal("Robin", Assert.Single(s.TimeClock.Book().Effective).Current.PersonName);
            // A second register must accept every entry written above, including the month end and
            // the punch.
            Assert.Empty(RefusedElsewhere(stores));
        }
    }

    [Fact]
    public void The_days_float_Z_report_and_End_of_Day_taken_with_nobody_signed_in_read_back_when_the_database_opens_again()
    {
        using (var stores = Open())
        {
            stores.SeedSampleDataIfEmpty(BusinessDate.Of(_clock.Now), withDealerSales: false, withSalesHistory: false);
            var sale = Sell(stores, 20m);
            var (day, register, station) = (BusinessDate.Of(_clock.Now), stores.Settings.Station.RegisterNumber, stores.Settings.Station.StationName);
            // With nobody signed in, the close screens keep the name typed and no cashier.
            stores.DrawerCounts.Record(new DrawerCount(Guid.CreateVersion7(), register, station, day, DrawerCountKind.OpeningFloat, 150m, null, "Ann", _clock.Now));
            // The closing count is the float of 150 plus the sale's total, so the over/short read
            // back comes to 0.
            stores.DrawerCounts.Record(new DrawerCount(Guid.CreateVersion7(), register, station, day, DrawerCountKind.Closing, 150m + sale.Totals.Total, null, "Ann", _clock.Now));
            stores.ZReports.Record(new ZReportTaken(Guid.CreateVersion7(), register, day, null, "Ann", station, _clock.Now));
            // Locks is copied from the store's day-close setting, which EndOfDayViewModel reads
            // back as Locked.
            stores.EndOfDays.Record(new EndOfDayTaken(Guid.CreateVersion7(), day, null, "Ann", register, station, _clock.Now)
            {
                Locks = stores.Settings.Store.DayClose.LockClosedDays,
            });
        }

        using (var stores = Open())
        {
            var s = Register(stores);
            var close = new DailyCloseViewModel(s);
            Assert.Equal((150m, 0m), (close.Drawer.Float?.Amount, close.Drawer.OverShort));
            Assert.True(new EndOfDayViewModel(s).Locked);
            Assert.Empty(RefusedElsewhere(stores));
        }
    }

    public void Dispose()
    {
        // An IOException while deleting is ignored, so cleanup cannot fail a finished test.
        try { Directory.Delete(_folder, true); }
        catch (IOException) { }
    }
}
