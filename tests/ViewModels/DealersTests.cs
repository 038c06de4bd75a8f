/*
 * Tests the vendor form's booth tab through scripted dialogs. A vendor is added first, and then a
 * move-in is asked for on the form. DialogScript answers each dialog in the order the steps were
 * queued, so each Then or Type must match the order in which the flow opens its dialogs.
 */
using JalmeTia.Core.Security;
using JalmeTia.Data.InMemory;
using JalmeTia.ViewModels.Dealers;
using JalmeTia.ViewModels.Dialogs;

namespace JalmeTia.Tests.ViewModels;

public sealed class DealersTests
{
    [Fact]
    public async Task A_vendor_added_on_the_form_moves_into_a_free_booth_from_its_booth_tab()
    {
        var dialogs = new DialogScript();
        var s = DialogScript.Register(dialogs);

        // The first dialog the add flow opens is the vendor form. It is given a phone number and
        // accepted.
        dialogs.Then(d => { ((DealerFormViewModel)d).Phone = "717-555-0142"; d.Accept(); });
        var added = await DealerFlows.AddAsync(s, "NEWV0", "Nimbus Vintage");
        Assert.Equal("Nimbus Vintage", s.Dealers.Find("NEWV0")?.Name);

        var form = new DealerFormViewModel(s, AuthorizationResult.Allowed(s.Authorization.CurrentOperator), added);
        var booth = SampleData.Booths.Booths.Single(b => b.Code == "G-02").Id;
        // The booth lookup is answered with the G-02 booth, then the next prompt is answered by
        // typing the move-in date.
        dialogs.Then(d => ((LookupViewModel)d).Choose(booth)).Type("5/12/2026");
        await form.AddBoothCommand.ExecuteAsync(null);

        Assert.Equal("G-02", Assert.Single(form.Booths).Code);
        Assert.False(form.BoothMessageIsProblem);
    }

    [Fact]
    public async Task A_booth_move_in_asks_the_admin_PIN_even_when_cashiers_may_edit_vendors_without_it()
    {
        var dialogs = new DialogScript();
        var s = DialogScript.Register(dialogs);
        // An admin PIN is set, and AdminPinFor is then emptied so that vendor edits themselves
        // need no PIN.
        DialogScript.AdminPin(s, "4826");
        s.Settings.Store = s.Settings.Store with { Security = s.Settings.Store.Security with { AdminPinFor = [] } };

        dialogs.Then(d => { ((DealerFormViewModel)d).Phone = "717-555-0142"; d.Accept(); });
        var added = await DealerFlows.AddAsync(s, "NEWV0", "Nimbus Vintage");
        var form = new DealerFormViewModel(s, AuthorizationResult.Allowed(s.Authorization.CurrentOperator), added);
        var booth = SampleData.Booths.Booths.Single(b => b.Code == "G-02").Id;
        // No PIN answer is queued, so the PIN prompt the move-in raises goes unanswered and the
        // booth must not be added.
        dialogs.Then(d => ((LookupViewModel)d).Choose(booth)).Type("5/12/2026");   // no PIN typed
        await form.AddBoothCommand.ExecuteAsync(null);

        Assert.Empty(form.Booths);
        Assert.True(form.BoothMessageIsProblem);
    }
}
