/*
 * Tests the end-of-day reports screens on the simulated register. These are the daily close with
 * its opening float and Z report, and End of Day, which needs every Z report first. Each test
 * queues its dialog answers before calling the action that shows those dialogs. Sales are recorded
 * directly through DialogScript.CashSale, so the totals on the close screen come from real
 * completed sales.
 */
using JalmeTia.Core.Reporting;
using JalmeTia.ViewModels.Dialogs;
using JalmeTia.ViewModels.Reports;
using JalmeTia.ViewModels.Security;

namespace JalmeTia.Tests.ViewModels;

public sealed class ReportsTests
{
    [Fact]
    public async Task The_daily_close_counts_a_sale_and_the_Z_report_balances_the_drawer_against_the_float()
    {
        var dialogs = new DialogScript();
        var s = DialogScript.Register(dialogs);
        // One cash sale with total T, and no float yet, so the expected cash is T.
        var sale = DialogScript.CashSale(s, "ALJE0", 49.95m);
        var close = new DailyCloseViewModel(s);

        Assert.Equal(1, close.Totals.SaleCount);
        Assert.Equal(sale.Totals.Total, close.Totals.ExpectedCash);

        // F8: the float and who counted it; F10: who ran the register, the count, yes.
        dialogs.Type("150").Type("Ann");
        await close.TypeFloatAsync();
        // The Z is answered with the operator name, then the counted cash, then a confirmation.
        // The counted cash is 150 + T, the float plus the cash sale, so the drawer balances and
        // OverShort is 0. Formatting with the invariant culture keeps the typed text the same on
        // any machine.
        dialogs.Type("Ann").Type((150m + sale.Totals.Total).ToString(System.Globalization.CultureInfo.InvariantCulture)).Yes();
        await close.TakeZAsync();

        Assert.NotNull(close.TakenZ);
        Assert.Equal(0m, close.Drawer.OverShort);
    }

    [Fact]
    public async Task An_opening_float_is_typed_once_and_only_the_admin_changes_it()
    {
        var dialogs = new DialogScript();
        var s = DialogScript.Register(dialogs);
        DialogScript.AdminPin(s, "7294");
        var today = JalmeTia.Core.BusinessDate.Today(s.Clock);

        dialogs.Type("150").Type("Ann");
        // The first float typed while the register is asking for one is taken at once. It is
        // recorded as an opening-float count of 150.
        var first = await OpeningFloat.TypeAsync(s, today, ordered: true);
        Assert.Equal(150m, first!.Amount);
        Assert.Equal(DrawerCountKind.OpeningFloat, first.Kind);

        // The register asking by itself leaves a typed float alone, and asks nothing.
        int shown = dialogs.Shown.Count;
        Assert.Null(await OpeningFloat.TypeAsync(s, today, ordered: true));
        Assert.Equal(shown, dialogs.Shown.Count);

        // A change asks the admin PIN first; refused, nothing is typed.
        Assert.Null(await OpeningFloat.TypeAsync(s, today));
        // No answer is queued, so the script cancels the PIN dialog. That makes it the last dialog
        // shown, and no amount prompt follows.
        Assert.IsType<PinEntryViewModel>(dialogs.Shown[^1]);

        // With the PIN given, the change is typed as 175 with the same name.
        dialogs.Pin("7294").Type("175").Type("Ann");
        Assert.Equal(175m, (await OpeningFloat.TypeAsync(s, today))!.Amount);
        // A new close screen reads the float back from the register, so it shows the changed
        // amount and not the first one.
        Assert.Equal(175m, new DailyCloseViewModel(s).Drawer.Float!.Amount);
    }

    [Fact]
    public async Task End_of_Day_waits_for_the_Z_report_then_closes_and_locks_the_day()
    {
        var dialogs = new DialogScript();
        var s = DialogScript.Register(dialogs);
        var sale = DialogScript.CashSale(s, "ALJE0", 20m);

        var endOfDay = new EndOfDayViewModel(s);
        dialogs.Type("Ann");
        // No Z report has been taken yet. The name prompt is answered, but End of Day is refused,
        // and the reason is left on that prompt's Problem text.
        await endOfDay.TakeAsync();
        Assert.Null(endOfDay.Taken);
        Assert.Contains("waits for every register's Z report", ((PromptViewModel)dialogs.Shown[^1]).Problem);

        // No float was typed in this test, so the counted cash is just the sale total, and the Z
        // balances.
        dialogs.Type("Ann").Type(sale.Totals.Total.ToString(System.Globalization.CultureInfo.InvariantCulture)).Yes();
        await new DailyCloseViewModel(s).TakeZAsync();
        // With the Z taken, End of Day asks again for the name and a confirmation. It then records
        // the day and locks it.
        dialogs.Type("Ann").Yes();
        await endOfDay.TakeAsync();

        Assert.Equal("Ann", endOfDay.Taken?.Name);
        Assert.True(endOfDay.Locked);
    }
}
