/*
 * Exercises the dealer-account screens on simulated register services answered by DialogScript: a
 * rent run paid off, a settlement held for another register unless the admin overrides it, checks
 * printed into a simulated printer's folder, a check held by a sync conflict, and a 1099 printed
 * and recorded. Settled builds the shared start: a cash sale for ALJE0 in April, the clock moved
 * to May and April's settlement posted on the admin PIN. Press runs a screen action found by its
 * key gesture.
 */
using CommunityToolkit.Mvvm.Input;
using JalmeTia.Core.Checks;
using JalmeTia.Core.Sales;
using JalmeTia.Core.Sync;
using JalmeTia.Core.VendorPortal;
using JalmeTia.Data;
using JalmeTia.Data.InMemory;
using JalmeTia.Devices.Fakes;
using JalmeTia.ViewModels;
using JalmeTia.ViewModels.DealerAccounts;
using JalmeTia.ViewModels.Infrastructure;

namespace JalmeTia.Tests.ViewModels;

public sealed class DealerAccountsTests
{
    [Fact]
    public async Task The_rent_run_charges_a_booth_renter_who_then_pays_it_off_at_the_payment_screen()
    {
        var dialogs = new DialogScript();
        var s = DialogScript.Register(dialogs);

        // The run must charge at least one booth renter, DUPE0 among them.
        Assert.True(DealerAccountFlows.RunDue(s) > 0);
        var payment = new DealerPaymentViewModel(s, s.Dealers.Find("DUPE0")!);
        Assert.True(payment.Balance > 0m);

        // Taking the payment clears the whole balance, so the ledger reads 0.
        await payment.TakeCommand.ExecuteAsync(null);

        Assert.NotNull(payment.Posting);
        Assert.Equal(0m, s.DealerBook.Ledger("DUPE0").Balance);
    }

    [Fact]
    public async Task The_settlement_waits_for_another_register_behind_on_the_month_unless_the_admin_goes_ahead()
    {
        var dialogs = new DialogScript();
        var s = DialogScript.Register(dialogs);
        DialogScript.AdminPin(s, "7294");
        // Sync progress reports register 2 held at 20 April 2026, so the settlement cannot count
        // on every April sale being in.
        s = s with { SyncProgress = new FixedSyncProgress().Holds(2, new DateTimeOffset(2026, 4, 20, 12, 0, 0, TimeSpan.Zero)) };
        var settlement = new SettlementViewModel(s);

        // With no answers queued, posting stops and says why.
        await settlement.PostCommand.ExecuteAsync(null);
        Assert.StartsWith("Not posted: another register may have sales from April 2026", settlement.ActionMessage);
        Assert.False(settlement.IsPosted);

        // Post anyway, yes, the admin PIN: posted, and the override is written down.
        dialogs.Yes().Yes().Pin("7294");
        await settlement.PostCommand.ExecuteAsync(null);
        Assert.True(settlement.IsPosted);
        // The override is written to the log.
        Assert.Contains(s.Log.Tail(20), e => e.Message.Contains("without every sale of the month"));
    }

    /// <summary>The sample shop whose simulated devices print into <paramref name="folder"/>, with ALJE0's April
    /// sale of <paramref name="price"/> and the April settlement posted on the admin PIN in May.</summary>
    private static async Task<RegisterServices> Settled(DialogScript dialogs, string folder, decimal price)
    {
        var clock = new DialogScript.Clock(new DateTimeOffset(2026, 4, 15, 12, 0, 0, TimeSpan.Zero));
        var s = RegisterServices.Simulated(dialogs, clock, pinIterations: 1000, salesHistory: false,
            device: new SimulatedDeviceContext(folder, null, () => clock.Now));
        DialogScript.AdminPin(s, "7294");
        DialogScript.CashSale(s, "ALJE0", price);
        // Moved to 12 May so April is over and can be settled.
        clock.Now = new DateTimeOffset(2026, 5, 12, 12, 0, 0, TimeSpan.Zero);
        // One yes and the admin PIN answer the settlement's post.
        dialogs.Yes().Pin("7294");
        await new SettlementViewModel(s).PostCommand.ExecuteAsync(null);
        return s;
    }

    /// <summary>
    /// First throws if no action has the gesture; the cast lets the test await the whole command.
    /// </summary>
    private static Task Press(DialogViewModel screen, string gesture) =>
        ((IAsyncRelayCommand)screen.Actions.First(a => a.Gesture == gesture).Command).ExecuteAsync(null);

    [Fact]
    public async Task The_posted_months_checks_print_through_the_check_printer_into_its_folder_and_stand_in_the_check_register()
    {
        // A folder of its own, removed in finally whatever the outcome.
        var folder = Directory.CreateTempSubdirectory("checks-").FullName;
        try
        {
            var dialogs = new DialogScript();
            var s = await Settled(dialogs, folder, 400m);
            var run = new CheckRunViewModel(s);

            // F9: the first number on the stock, yes to the list, the admin PIN.
            dialogs.Type("1001").Yes().Pin("7294");
            await Press(run, "F9");

            Assert.False(run.ActionFailed, run.ActionMessage);
            Assert.Equal(CheckState.Issued, s.DealerBook.CheckRegister().StateOf(1001));
            // The printer's files are searched in every subfolder for the one ending in "check
            // 1001.txt".
            var printed = Assert.Single(Directory.GetFiles(Path.Combine(folder, "Check printer (simulated)"), "*check 1001.txt", SearchOption.AllDirectories));
            // The printed check carries the vendor's name.
            Assert.Contains("Algernon Jellybean", File.ReadAllText(printed));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task A_vendors_check_held_by_what_crossed_between_the_registers_is_not_printed()
    {
        var dialogs = new DialogScript();
        var s = await Settled(dialogs, string.Empty, 400m);
        var vendor = s.Dealers.Find("ALJE0")!;
        // Builds one register's answer to "change-1" for ALJE0, stamped with the clock's time.
        VendorChangeDecision Answer(bool accepted, int register) =>
            new("change-1", vendor.Id, vendor.Code, accepted, null, null, "Ann", false, register, s.Clock.Now);
        s = s with
        {
            Conflicts = new ConflictDesk(() => [SyncConflicts.ChangeAnswer([Answer(true, 1), Answer(false, 2)])],
                new InMemoryConflictDecisionRepository(),
                new ConflictEffects(() => s.StoredValueBook, () => s.DealerBook, s.ItemTypes, s.StoredValue, s.DealerAccounts)),
        };
        var run = new CheckRunViewModel(s);

        dialogs.Type("1001").Yes().Pin("7294");
        await Press(run, "F9");

        Assert.True(run.ActionFailed);
        Assert.StartsWith("ALJE0's check is not printed: Held until an admin decides", run.ActionMessage);
        // No check is entered in the register at all.
        Assert.Empty(s.DealerBook.CheckRegister().All);
    }

    [Fact]
    public async Task A_vendor_paid_over_the_years_threshold_gets_a_1099_printed_and_recorded_from_its_screen()
    {
        var dialogs = new DialogScript();
        var s = await Settled(dialogs, string.Empty, 3000m);
        var vendor = s.Dealers.Find("ALJE0")!;
        // A sealed SSN is needed before the 1099 can be printed.
        s.Dealers.Save(vendor with { Tax = TaxId.Seal(new DealerTaxInfo(), TaxIdKind.Ssn, "123-45-6789", s.Secrets) });
        var forms = new Form1099ViewModel(s);
        Assert.Equal("ALJE0", Assert.Single(forms.Current.ToFile).DealerCode);

        // F6 to the vendor's Copy B, F7 and the admin PIN.
        forms.Actions.First(a => a.Gesture == "F6").Command.Execute(null);
        dialogs.Pin("7294");
        await Press(forms, "F7");

        var issued = Assert.Single(s.Form1099Issues.All());
        // The recorded amount is what the form shows as paid.
        Assert.Equal(("ALJE0", forms.Current.ToFile[0].Paid), (issued.VendorCode, issued.Amount));
        Assert.StartsWith("Printed and recorded ALJE0's copies", forms.IssueStatus);
    }
}
