/*
 * Tests the registers section of the settings. A new computer is let in by its pairing code and
 * then taken out of use, and each step needs the admin PIN. The dialog script answers every dialog
 * in the order the answers are queued. The throwaway signer that stands for the new computer is
 * disposed after each test.
 */
using JalmeTia.Core.Security;
using JalmeTia.Data.InMemory;
using JalmeTia.ViewModels.Settings;

namespace JalmeTia.Tests.ViewModels;

public sealed class RegistersSectionTests : IDisposable
{
    private readonly EphemeralRegisterSigner _newComputer = new(3);

    public void Dispose() => _newComputer.Dispose();

    [Fact]
    public async Task A_computer_is_let_in_by_its_code_and_taken_out_of_use_again_each_on_the_admin_pin()
    {
        var code = new RegisterIdentity(1, _newComputer.Identity.PublicKey).PairingCode;
        // Four answers are queued in order: the let-in dialog, the PIN for it, the retire dialog
        // with its reason, and the PIN for that. Any further dialog would be cancelled by the
        // script.
        var dialogs = new DialogScript()
            .Then(d =>
            {
                var letIn = (LetRegisterInViewModel)d;
                letIn.Code = code;
                letIn.Find();
                d.Accept();
            })
            .Pin("2580")
            .Then(d =>
            {
                ((RetireRegisterViewModel)d).Reason = "stolen from the counter";
                d.Accept();
            })
            .Pin("2580");
        var s = DialogScript.Register(dialogs);
        DialogScript.AdminPin(s, "2580");
        var pairing = (InProcessPairing)s.Pairing;
        // The admission request is queued before the section is built and the command runs, so
        // letting in has a waiting request to match. TakeReply then returns the admitted register.
        pairing.Ask(new AdmissionRequest(_newComputer.Identity.PublicKey));
        var section = new RegistersSectionViewModel(s);

        await section.LetInCommand.ExecuteAsync(null);

        var admitted = pairing.TakeReply(_newComputer.Identity.PublicKey)!;
        Assert.Contains("added by Owner", section.Message);
        Assert.False(s.Registers.Current().Find(admitted.Number)!.IsOutOfUse);

        // Retiring acts on the selected row, so that row is picked by the number the admission
        // gave.
        section.SelectedRow = section.Rows.Single(r => r.Number == admitted.Number);
        await section.RetireCommand.ExecuteAsync(null);

        Assert.True(s.Registers.Current().Find(admitted.Number)!.IsOutOfUse);
        Assert.Contains("is out of use", section.Message);
    }
}
