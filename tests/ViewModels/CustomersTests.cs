/*
 * Drives the add-customer form through scripted dialogs. A blank name is refused with a problem
 * shown on the form and nothing returned; then a named customer with a phone number is kept and
 * found by search.
 */
using JalmeTia.ViewModels.Customers;

namespace JalmeTia.Tests.ViewModels;

public sealed class CustomersTests
{
    [Fact]
    public async Task A_customer_added_on_the_form_is_kept_and_one_without_a_name_is_refused()
    {
        var dialogs = new DialogScript();
        var s = DialogScript.Register(dialogs);

        // A name of one space counts as no name.
        dialogs.Then(d => { ((CustomerFormViewModel)d).Name = " "; d.Accept(); });
        Assert.Null(await CustomerFlows.AddAsync(s));
        Assert.Equal("A customer needs a name.", ((CustomerFormViewModel)dialogs.Shown[^1]).Problem);

        dialogs.Then(d => { ((CustomerFormViewModel)d).Phone = "717-555-0190"; d.Accept(); });
        var added = await CustomerFlows.AddAsync(s, "Peregrine Quill");

        Assert.Equal("Peregrine Quill", added?.Name);
        Assert.Contains(s.Customers.Search("Peregrine"), c => c.Id == added!.Id);
    }
}
