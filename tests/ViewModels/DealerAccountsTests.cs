using JalmeTia.Data.InMemory;
using JalmeTia.ViewModels.DealerAccounts;

namespace JalmeTia.Tests.ViewModels;

public sealed class DealerAccountsTests
{
    [Fact]
    public async Task The_rent_run_charges_a_booth_renter_who_then_pays_it_off_at_the_payment_screen()
    {
        var dialogs = new DialogScript();
        var s = DialogScript.Register(dialogs);

        Assert.True(DealerAccountFlows.RunDue(s) > 0);
        var payment = new DealerPaymentViewModel(s, s.Dealers.Find("DUPE0")!);
        Assert.True(payment.Balance > 0m);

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
        s = s with { SyncProgress = new FixedSyncProgress().Holds(2, new DateTimeOffset(2026, 4, 20, 12, 0, 0, TimeSpan.Zero)) };
        var settlement = new SettlementViewModel(s);

        await settlement.PostCommand.ExecuteAsync(null);
        Assert.StartsWith("Not posted: another register may have sales from April 2026", settlement.ActionMessage);
        Assert.False(settlement.IsPosted);

        // Post anyway, yes, the admin PIN: posted, and the override is written down.
        dialogs.Yes().Yes().Pin("7294");
        await settlement.PostCommand.ExecuteAsync(null);
        Assert.True(settlement.IsPosted);
        Assert.Contains(s.Log.Tail(20), e => e.Message.Contains("without every sale of the month"));
    }
}
