/*
 * Settles a record that this register and another one both changed, in one of two ways. UseOther
 * works out the record kind from the key and whether the answered group forces a whole-record
 * merge. It then calls its local TakeOther, which merges the other entry into the current payload,
 * reseals it and returns the text with the version it merged against. Each kind's branch checks
 * that version against what its store holds now before saving. Keep instead writes the current
 * payload again in one transaction, stamped with the answering admin and naming only the answered
 * group.
 */
using Microsoft.Data.Sqlite;
using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.Security;
using JalmeTia.Core.TimeClock;
using JalmeTia.Core.Sync;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Store;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// Answers a record that this register and another one both changed.
///
/// **Takes** the other register's change: it is merged into this register's copy,
/// for the whole record or for the group answered, resealed with the company key
/// and saved through the record's own store.
///
/// **Keeps** this register's own copy: it is written again for the group answered,
/// attributed to the admin who answered.
/// </summary>
public sealed class SqliteRecordEdits(SqliteStores stores,
    Func<DateOnly> today, CompanyKeyring? keys = null,
    Action<string>? timeClockSaid = null) : IRecordEdits
{
    /// <summary>
    /// Gives both the per-kind stores and the database that TakeOther and Keep read and write
    /// through.
    /// </summary>
    private readonly SqliteStores _stores = stores;
    /// <summary>
    /// Read when saving: it supplies the billing month for a dealer's rate history and the date
    /// passed with dealer sales.
    /// </summary>
    private readonly Func<DateOnly> _today = today;
    /// <summary>
    /// When null, the reseal callback passed in TakeOther yields null for every body it is handed.
    /// </summary>
    private readonly CompanyKeyring? _keys = keys;
    /// <summary>
    /// Optional; it is invoked only when a time clock person is taken and ClockSaid finds a visible
    /// difference.
    /// </summary>
    private readonly Action<string>? _timeClockSaid = timeClockSaid;

    /// <summary>What the admin is told when the other change was sealed under a company
    /// data key this register no longer holds.</summary>
    public const string Unreadable = "The other change cannot be read on this register any more: it was sealed before the company data key was changed, and this register no longer holds that key. Nothing was changed. Answer this on the register that typed it, or keep it as it is and type it again on the record's own screen.";

    /// <summary>
    /// Used for every lost race: a held version that differs from the one merged against, a record
    /// gone from its store, or a store's changed-meanwhile exception.
    /// </summary>
    private const string Moved = "That record was changed just now, on this register or the other. Look at it again and answer again.";

    /// <summary>Takes the other change: merged into this register's copy and saved
    /// through the record's own store, which refuses it when the record was changed in
    /// the meantime.</summary>
    public void UseOther(string recordKey, string group, Guid otherEntry, PostedBy by)
    {
        // Compares the version the store holds now with the version TakeOther merged against. A
        // null held version never equals the wanted Guid, so a record missing from the store's
        // versions counts as moved. Example: merged against version A, store now at B, so Moved is
        // thrown and nothing is saved.
        void Same(Guid? held, Guid wanted)
        {
            if (held != wanted)
                throw new InvalidOperationException(Moved);
        }

        ArgumentNullException.ThrowIfNull(recordKey);
        ArgumentNullException.ThrowIfNull(by);
        // This throw sits outside the try below, so an unknown key reaches the caller as an
        // ArgumentException rather than being turned into InvalidOperationException.
        var kind = RecordMerging.KindOf(recordKey)
            ?? throw new ArgumentException("Not a merged record.", nameof(recordKey));
        var who = new ChangedBy(by.Operator, by.AdminPinEntered);
        var shape = RecordMerging.ShapeOf(recordKey);
        // True when the answered group is the group of one of the fields that pull in the whole
        // record. The merge then takes every group of the other change and reseals without naming
        // a group; otherwise only the answered group is merged.
        var whole = shape.WholeWhenChanged.Select(shape.GroupOf)
            .Contains(group, StringComparer.Ordinal);
        // Argument errors from parsing or from a store, and each store's changed-meanwhile
        // exception, become InvalidOperationException with a message for the admin.
        try
        {
            switch (kind)
            {
                // Loaded returning null means the dealer is gone here, which is reported as Moved.
                // The save adds a rate history entry with a version-7 id built from the answer
                // time and the current billing month.
                case "dealer.saved":
                {
                    if (TakeOther() is { } mine)
                    {
                        var dealer = PayloadJson.Read<DealerPayload>(mine.Text).ToDealer();
                        var (_, was) = _stores.Dealers.Loaded(dealer.Id)
                            ?? throw new InvalidOperationException(Moved);
                        Same(was, mine.Held);
                        _stores.Dealers.SaveWithRate(dealer, adding: false, was, who,
                            new RateHistory(Guid.CreateVersion7(by.At),
                                BillingMonth.Of(_today()), by),
                            _stores.CommissionHistory);
                    }
                    break;
                }

                case "customer.saved":
                {
                    if (TakeOther() is { } mine)
                    {
                        var customer = PayloadJson.Read<CustomerPayload>(mine.Text)
                            .ToCustomer();
                        var (_, was) = _stores.Customers.Loaded(customer.Id)
                            ?? throw new InvalidOperationException(Moved);
                        Same(was, mine.Held);
                        _stores.Customers.Change(customer, was, who);
                    }
                    break;
                }

                // The booth snapshot is read before merging, and its version map is what the
                // merged version is checked against. Problem tests the proposed set against that
                // snapshot, and its text is thrown as it stands.
                case "booth.saved":
                {
                    var current = _stores.Booths.Current();
                    if (TakeOther() is { } mine)
                    {
                        var record = PayloadJson.Read<BoothPayload>(mine.Text).ToRecord();
                        Same(current.Versions.TryGetValue(record.Booth.Id, out var version)
                            ? version : null, mine.Held);
                        var proposed = current.With([record]);
                        if (proposed.Problem(current) is { } bad)
                            throw new InvalidOperationException(bad);
                        _stores.Booths.Save(current, proposed, who);
                    }
                    break;
                }

                // The list is rebuilt by swapping only the entry with the same id; a type absent
                // from the list is not added.
                case "item-type.saved":
                {
                    var was = _stores.ItemTypes.All();
                    var versions = _stores.ItemTypes.Versions();
                    if (TakeOther() is { } mine)
                    {
                        var to = PayloadJson.Read<ItemTypePayload>(mine.Text).ToType();
                        Same(versions.TryGetValue(to.Id, out var version) ? version : null,
                            mine.Held);
                        _stores.ItemTypes.Save(was,
                            [.. was.Select(t => t.Id == to.Id ? to : t)],
                            versions, who);
                    }
                    break;
                }

                // A payload marked Removed drops the sale; otherwise any old copy is dropped and
                // the merged sale is appended at the end.
                case "dealer-sale.saved":
                {
                    var was = _stores.DealerSales.All();
                    var versions = _stores.DealerSales.Versions();
                    if (TakeOther() is { } mine)
                    {
                        var to = PayloadJson.Read<DealerSalePayload>(mine.Text);
                        Same(versions.TryGetValue(to.Id, out var version) ? version : null,
                            mine.Held);
                        var others = was.Where(x => x.Id != to.Id);
                        _stores.DealerSales.Save(was,
                            [.. to.Removed ? others : others.Append(to.ToSale())],
                            _today(), versions, who);
                    }
                    break;
                }

                case "user-display.saved":
                {
                    if (TakeOther() is { } mine)
                    {
                        var display = PayloadJson.Read<UserDisplay>(mine.Text);
                        // Unlike the dealer and customer stores, this Loaded is deconstructed
                        // directly, so a missing display gives a null held version and Same
                        // reports Moved.
                        var (_, held) = _stores.UserDisplays.Loaded(display.UserId);
                        Same(held, mine.Held);
                        _stores.UserDisplays.Save(display, held);
                    }
                    break;
                }

                // The merged person is stamped with the answering admin, this register and the
                // answer time, with Resealed cleared, before it is saved.
                case "time-clock-person.saved":
                {
                    if (TakeOther() is { } mine)
                    {
                        var to = PayloadJson.Read<ClockPerson>(mine.Text) with
                        {
                            By = PayloadJson.Scrub(by.Operator),
                            AdminPinEntered = by.AdminPinEntered,
                            Register = _stores.Database.Station,
                            At = by.At,
                            Resealed = false,
                        };
                        // The loaded list is kept so that the last entry with the same id can be
                        // compared with the saved person for the time clock message.
                        var (was, versions) = _stores.TimeClock.Loaded();
                        Guid? held = versions.TryGetValue(to.Id, out var version)
                            ? version : null;
                        Same(held, mine.Held);
                        _stores.TimeClock.Save(to, held);
                        // The time clock is told what the other register's change did
                        // and who took it.
                        if (was.LastOrDefault(p => p.Id == to.Id) is { } before
                            && ClockSaid(before, to) is { } said)
                            _timeClockSaid?.Invoke(
                                $"{said} - the other register's change, kept as an answer to "
                                + $"what crossed between the registers - by {by.Operator.Name}"
                                + (by.AdminPinEntered ? ", admin PIN" : string.Empty));
                    }
                    break;
                }

                // Any kind not listed above is handled as a settings section: its version is keyed
                // by section name, and Over lays the section onto the current store settings.
                default:
                {
                    var was = _stores.Settings.Store;
                    var versions = _stores.Settings.StoreVersions();
                    if (TakeOther() is { } mine)
                    {
                        var section = PayloadJson.Read<SettingsSectionPayload>(mine.Text);
                        Same(versions.TryGetValue(section.Section, out var version)
                            ? version : null, mine.Held);
                        _stores.Settings.SaveStore(was, section.Over(was), versions, who);
                    }
                    break;
                }
            }
        }
        catch (ArgumentException invalid)
        {
            // The reason without the parameter name the exception appends.
            throw new InvalidOperationException(invalid.Message.Split(" (Parameter")[0], invalid);
        }
        catch (CustomerChangedMeanwhileException)
        {
            // Each of the four store exceptions maps to the same Moved text, so the admin gets one
            // instruction whichever store noticed the race.
            throw new InvalidOperationException(Moved);
        }
        catch (DealerChangedMeanwhileException)
        {
            throw new InvalidOperationException(Moved);
        }
        catch (UserDisplayChangedMeanwhileException)
        {
            throw new InvalidOperationException(Moved);
        }
        catch (ClockPersonChangedMeanwhileException)
        {
            throw new InvalidOperationException(Moved);
        }
        return;

        // The other register's change merged into this register's copy of the record,
        // resealed, and the version it was merged against; null when it changes nothing.
        (string Text, Guid Held)? TakeOther()
        {
            // Reads the current record and the other entry on one connection with no transaction,
            // so both come from the same read.
            var result = _stores.Database.Read<(string? Text, Guid Held)>(conn =>
            {
                var current = RecordMerging.Read(conn, null, recordKey)
                    ?? throw new InvalidOperationException(
                        "That record is not on file on this register.");
                var mine = PosDatabase.ReadEntries(conn, null,
                    "WHERE id = $id", [("$id", otherEntry.ToString("D"))]).FirstOrDefault()
                    ?? throw new InvalidOperationException(
                        "The other register's change is not on this register yet.");
                // Merges against the current payload, so edits made here in other groups are kept
                // unless the whole record is taken.
                var merged = whole
                    ? RecordMerge.WithAll(shape, current.Payload, mine.Payload)
                    : RecordMerge.WithGroup(shape, current.Payload, mine.Payload, group);
                var changed = RecordMerge.Changed(shape, current.Payload, merged);
                // An empty change list gives null text, so the calling branch skips saving and
                // UseOther returns without writing. A null list does not match this pattern and
                // goes on to be sealed.
                if (changed is { Count: 0 })
                    return (null, current.Record.Version);
                // A null from sealing is reported as Unreadable, meaning the other change's sealed
                // parts could not be resealed here.
                var text = RecordMerge.WithSealed(shape, merged, whole ? null : group,
                    body => _keys?.Reseal(body))
                    ?? throw new InvalidOperationException(Unreadable);
                return (text, current.Record.Version);
            });
            // Turns a null text into a null result, which the branches' pattern checks read as
            // nothing to take.
            return result.Text is null ? null : (result.Text, result.Held);
        }
    }

    /// <summary>What a kept time clock change did to a person, or null when it changed
    /// nothing the clock shows.</summary>
    private static string? ClockSaid(ClockPerson was, ClockPerson to)
    {
        // Example: a person renamed and switched off gives the old name, scrubbed, then "renamed"
        // plus the new name and "taken off the time clock", joined by commas.
        var said = new List<string>();
        if (was.Name != to.Name)
            said.Add("renamed " + to.Name);
        if (was.Active != to.Active)
            said.Add(to.Active ? "put back on the time clock" : "taken off the time clock");
        // The message says only that the code changed and never includes the code itself.
        if (was.Code != to.Code)
            said.Add("given the clock code set on the other register");
        return said.Count == 0
            ? null
            : PayloadJson.Scrub(was.Name) + " " + string.Join(", ", said);
    }

    /// <summary>Keeps this register's copy: it is written again for the group answered,
    /// attributed to the admin who answered; a time clock person is also stamped with
    /// this register and the time of the answer.</summary>
    public void Keep(string recordKey, string group, PostedBy by)
    {
        ArgumentNullException.ThrowIfNull(recordKey);
        ArgumentNullException.ThrowIfNull(by);
        var kind = RecordMerging.KindOf(recordKey)
            ?? throw new ArgumentException("Not a merged record.", nameof(recordKey));
        var who = new ChangedBy(by.Operator, by.AdminPinEntered);
        // The read and the append run in one write transaction, so the copy written again is the
        // one current at that moment; the returned 1 is not used.
        _stores.Database.Write<int>(ctx =>
        {
            var current = RecordMerging.Read(ctx.Connection, ctx.Transaction, recordKey)
                ?? throw new InvalidOperationException("That record is not on file on this register.");
            var json = RecordMerge.Parse(current.Payload);
            json.Remove("edit");
            // User display payloads keep their stored author; every other kind is stamped with the
            // answering admin and whether an admin PIN was entered.
            if (kind != "user-display.saved")
            {
                json["by"] = System.Text.Json.Nodes.JsonNode.Parse(
                    PayloadJson.Write(AuthorPayload.By(who)));
                json["adminPinEntered"] = AuthorPayload.Pin(who);
            }
            // A time clock person is also stamped with this register and the answer time, and any
            // "resealed" member is removed.
            if (kind == "time-clock-person.saved")
            {
                json["register"] = ctx.Station;
                json["at"] = System.Text.Json.Nodes.JsonNode.Parse(
                    PayloadJson.Write(by.At));
                json.Remove("resealed");
            }
            // The record is appended naming only the answered group; unlike UseOther there is no
            // whole-record case or version check here.
            ctx.AppendRecord(kind, json.ToJsonString(), null, [group]);
            return 1;
        });
    }

}
