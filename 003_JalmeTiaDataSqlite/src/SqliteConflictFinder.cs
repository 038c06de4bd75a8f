/*
 * Gathers every kind of sync conflict the stores can show into one list, then keeps only the first
 * conflict for each key. Each detector reads its own store or ledger and maps what it finds
 * through a SyncConflicts factory, or the RecordMerging conflict mapper for merge clashes. Version
 * folds the database stamp into one number, and Desk hands both Find and Version to a ConflictDesk
 * as callbacks so the desk can rerun them later. The DeskOver overloads each pass null for one
 * more optional argument until the five-argument form builds the desk.
 */
using System.Globalization;
using JalmeTia.Core;
using JalmeTia.Core.Corrections;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Payments;
using JalmeTia.Core.Returns;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Store;
using JalmeTia.Core.Sync;
using JalmeTia.Core.Checks;
using JalmeTia.Core.Layaways;
using JalmeTia.Core.Reporting;
using JalmeTia.Core.Security;
using JalmeTia.Core.StoredValue;
using JalmeTia.Core.VendorPortal;

namespace JalmeTia.Data.Sqlite;

public sealed class SqliteConflictFinder
{
    private readonly SqliteStores _stores;
    /// <summary>
    /// Supplies the current date for the vendor-sale overlap check; DeskOver derives it from its
    /// clock through BusinessDate.Of.
    /// </summary>
    private readonly Func<DateOnly> _today;

    /// <summary>
    /// Neither argument is checked for null here; the five-argument DeskOver checks its own stores
    /// and clock before calling this.
    /// </summary>
    public SqliteConflictFinder(SqliteStores stores, Func<DateOnly> today)
    {
        _stores = stores;
        _today = today;
    }

    public long Version
    {
        get
        {
            var stamp = _stores.Database.Stamp();
            var file = stamp.Item1;
            var wal = stamp.Item2;
            // The file part is shifted into the high 32 bits and XORed with the WAL part, so a
            // change in either part changes the result: file 1 and WAL 2 give 4294967298.
            return (file << 32) ^ wal;
        }
    }

    public IReadOnlyList<SyncConflict> Find()
    {
        var list = new List<SyncConflict>();
        var db = _stores.Database;
        // A lambda rather than a value, so the store settings are read again on each call.
        var settings = () => _stores.Settings.Store;
        var returnedTwice = _stores.Sales.ReturnedMoreThanOnce();
        var overReturns = db.OverReturns();
        // Built only when over-returns exist: it holds the numbers of completed sales marked void.
        var lettered = overReturns.Count == 0
            ? new HashSet<InvoiceNumber>()
            : _stores.Sales.Completed.Where(x => x.IsVoid).Select(x => x.Number).ToHashSet();
        list.AddRange(overReturns.Select(o =>
        {
            var original = o.Original;
            var line = o.LineId;
            var code = o.DealerCode;
            var sold = o.Sold;
            var returned = o.Returned;
            var soldTotal = o.SoldAmount;
            var returnedTotal = o.ReturnedAmount;
            var returns = new List<InvoiceNumber>();
            // Each return number found in the voided set is replaced by the set's own equal
            // element; numbers not in the set pass through unchanged.
            returns.AddRange(o.Returns.Select(n => lettered.TryGetValue(n, out var void_) ? void_ : n));
            return SyncConflicts.OverReturn(original, line, code, sold, returned, soldTotal,
                returnedTotal, returns);
        }));
        var refunds = _stores.Corrections.All();
        // Every sale returned more than once has its history rebuilt from its voids and all
        // corrections, and that history may yield several card over-refund conflicts.
        foreach (var (original, voids) in returnedTwice)
        {
            list.AddRange(SyncConflicts.CardOverRefunds(SaleHistory.Of(original, voids, refunds)));
        }

        var attempts = _stores.CardAttempts.All();
        // Attempts are only compared for being apart when at least one attempt is still open.
        if (CardAttempts.Open(attempts).Count > 0)
        {
            list.AddRange(CardAttempts.Apart(attempts, _stores.Sales.ReturnsOf).Select(SyncConflicts.CardAttemptsApart));
        }

        var money = new StoredValueBook(_stores.Sales, _stores.StoredValue, settings);
        var movements = money.Moves();
        list.AddRange(StoredValueLedger.Overdrawn(movements).Select(over =>
        {
            var (purse, shortfall) = over;
            // Movements are matched to the purse by ordinal account id; the conflict gets their
            // count and a wording of where the balance crossed below zero.
            return SyncConflicts.BelowZero(purse, shortfall, movements.Count(m => string.Equals(m.Account.AccountId, purse.AccountId, StringComparison.Ordinal)), Crossing.Words(Crossing.Overdrawing(movements.Where(m => string.Equals(m.Account.AccountId, purse.AccountId, StringComparison.Ordinal)))));
        }));
        list.AddRange(StoredValueLedger.ActivatedAgain(movements).Select(a =>
        {
            var (purse, times) = a;
            // The wording lists the station and time of each sale or brought-in movement for this
            // purse, next to its current balance.
            return SyncConflicts.ActivatedTwice(purse, times, StoredValueLedger.Balance(movements, purse.AccountId), Crossing.Words(movements.Where(m => string.Equals(m.Account.AccountId, purse.AccountId, StringComparison.Ordinal) && (m.Sold || m.BroughtIn)).Select(m => (m.StationName, m.At))));
        }));
        list.AddRange(StoredValueLedger.LoadsApart(movements).Select(l =>
        {
            var (purse, days, loads) = l;
            return SyncConflicts.LoadedTwice(purse, days, loads, StoredValueLedger.Balance(movements, purse.AccountId), Crossing.Words(loads.Select(m => (m.StationName, m.At))));
        }));
        Func<LayawayBook> layaway = () => new LayawayBook(_stores.Layaways, _stores.Sales, settings);
        list.AddRange(layaway().Conflicts().Select(SyncConflicts.Layaway));
        var vendor = _stores.DealerAccounts.All();
        // OfType drops any null that PostedTwice returns for a duplicate.
        list.AddRange(DealerLedger.Duplicates(vendor).Select(SyncConflicts.PostedTwice).OfType<SyncConflict>());
        // Codes are normalised and de-duplicated ordinally, so one ledger is built per dealer.
        foreach (var code in vendor.Select(p => Dealer.NormaliseCode(p.DealerCode)).Distinct(StringComparer.Ordinal))
        {
            var ledger = DealerLedger.For(code, vendor);
            if (ledger.DepositHeld < 0)
            {
                var answered = SyncConflicts.DepositAnswerPrefix(code);
                var depositReturns = ledger.Postings.Where(p => p.DepositEffect < 0);
                // The last argument totals the balance effect of unreversed postings whose key
                // starts with the answer prefix for this code; postings with a null key are left
                // out.
                list.Add(SyncConflicts.DepositPaidTwice(code, ledger.DepositHeld, new List<AccountPosting>(depositReturns), ledger.Postings.Where(p => (p.Key?.StartsWith(answered, StringComparison.Ordinal) ?? false) && !ledger.IsReversed(p.Id)).Sum(p => p.BalanceEffect)));
            }
        }

        var checks = _stores.Checks.All();
        // One register per distinct check book, so collisions are only found within a book.
        foreach (var book in checks.Select(c => c.Book).Distinct())
        {
            list.AddRange(new CheckRegister(checks, book).Collisions().Select(SyncConflicts.CheckNumber));
        }

        var locks = _stores.EndOfDays.Locks();
        // Reopened end-of-day records are left out first; only a day with two or more remaining
        // records becomes a conflict.
        list.AddRange(_stores.EndOfDays.All().Where(e => !locks.Reopened(e)).GroupBy(e => e.Day).Where(g => g.Count() > 1).Select(g =>
        {
            var day = g.Key;
            var taken = new List<EndOfDayTaken>();
            taken.AddRange(g);
            return SyncConflicts.EndOfDayTwice(day, taken);
        }));
        list.AddRange(JobClaims.Duplicates(_stores.JobClaims.All()).Select(SyncConflicts.JobTwice));
        list.AddRange(_stores.Dealers.Collisions().Select(c =>
        {
            var code = c.Code;
            var extra = new List<(int, string)>();
            extra.AddRange(c.Additions.Select(a => (a.Register, a.AsAdded.Name)));
            return SyncConflicts.VendorCode(code, extra, c.Kept.Name);
        }));
        list.AddRange(_stores.Booths.Current().Duplicates().Select(SyncConflicts.BoothCode));
        list.AddRange(ItemType.Duplicates(_stores.ItemTypes.All()).Select(SyncConflicts.ItemTypeCode));
        list.AddRange(DealerSale.Overlaps(_stores.DealerSales.All()).Select(o => SyncConflicts.VendorSaleOverlap(o, _today())));
        list.AddRange(VendorW9Answers.Clashes(_stores.VendorPortal.W9Decisions()).Select(SyncConflicts.W9Answer));
        list.AddRange(VendorChangeAnswers.Clashes(_stores.VendorPortal.Decisions()).Select(SyncConflicts.ChangeAnswer));
        // The read passes the open connection; the second argument is null.
        list.AddRange(db.Read(conn => RecordMerging.Clashes(conn, null)).Select(RecordMerging.Conflict));
        list.AddRange(_stores.Users.Apart().Select(SyncConflicts.UserChangedApart));
        list.AddRange(db.Read(conn => UserDisputes.Listed(conn, null, db.Station)).Select(SyncConflicts.UserChangeRefused));
        list.AddRange(_stores.Registers.NumberCollisions().Select(c => SyncConflicts.RegisterNumber(c.Station, c.Computers, c.Kept)));
        // The notices object is given a do-nothing callback; set-aside entries are grouped by
        // invoice, the first tuple item, giving one conflict per invoice.
        list.AddRange(new InvoiceTwiceNotices(_stores.Database, _ => { }).SetAside().GroupBy(s => s.Item1).Select(g =>
        {
            var invoice = g.Key;
            var lines = new List<string>();
            // Invariant culture keeps the currency and date text the same on every machine, for
            // example a time shown as 3:05 PM, 4 Mar.
            lines.AddRange(g.Select(s => string.Create(CultureInfo.InvariantCulture, $"the sale of {s.Item3:C} at {s.Item4:h:mm tt, d MMM} (Register {s.Item2.Station} #{s.Item2.Seq})")));
            return SyncConflicts.InvoiceTwice(invoice, lines);
        }));
        var kept = new List<SyncConflict>();
        // DistinctBy keeps the first conflict per key in the order added above, so an earlier
        // detector wins when two produce the same ordinal key.
        kept.AddRange(list.DistinctBy(c => c.Key, StringComparer.Ordinal));
        return kept;
    }

    public ConflictDesk Desk(ConflictEffects books)
    {
        // Find is passed as a method and Version as a lambda, so the desk reruns them when it
        // calls them, not at this point.
        return new ConflictDesk(Find, _stores.Decisions, books, () => Version);
    }

    public static ConflictDesk DeskOver(SqliteStores stores, Func<DateTimeOffset> now)
    {
        // This overload and the next two each add a null for the next optional argument.
        return DeskOver(stores, now, null);
    }

    public static ConflictDesk DeskOver(SqliteStores stores, Func<DateTimeOffset> now, CompanyKeyring? keys)
    {
        return DeskOver(stores, now, keys, null);
    }

    public static ConflictDesk DeskOver(
        SqliteStores stores,
        Func<DateTimeOffset> now,
        CompanyKeyring? keys,
        Action<string>? timeClockSaid)
    {
        return DeskOver(stores, now, keys, timeClockSaid, null);
    }

    public static ConflictDesk DeskOver(
        SqliteStores stores,
        Func<DateTimeOffset> now,
        CompanyKeyring? keys,
        Action<string>? timeClockSaid,
        PinVault? pins)
    {
        // Only the stores and the clock are required; the keyring, time-clock callback and PIN
        // vault may be null.
        ArgumentNullException.ThrowIfNull(stores);
        ArgumentNullException.ThrowIfNull(now);

        var settings = () => stores.Settings.Store;
        // Both books are factories, so each call builds a fresh book over the current stores and
        // settings.
        var money = () => new StoredValueBook(stores.Sales, stores.StoredValue, settings);
        var vendorMoney = () => new DealerAccountBook(stores.DealerAccounts, stores.Booths, stores.Sales, stores.Dealers, stores.Corrections, settings, stores.Checks, stores.CommissionHistory);

        // Each call to today rereads the clock and takes its business date, and the record editor
        // gets its own date factory, keyring and time-clock callback; the PIN vault is returned
        // through a lambda.
        return new SqliteConflictFinder(stores, () => BusinessDate.Of(now())).Desk(new ConflictEffects(money, vendorMoney, stores.ItemTypes, stores.StoredValue, stores.DealerAccounts, new SqliteRecordEdits(stores, () => BusinessDate.Of(now()), keys, timeClockSaid), stores.Dealers, () => pins));
    }
}
