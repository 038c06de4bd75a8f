/*
 * Tests RegisterDesk over an in-memory register list, an in-process pairing channel and a list
 * that collects every event the desk reports for the site. This computer is register 1 throughout.
 * One test lets a new computer in as a replacement for register 2 and then retires it. The other
 * renames a register with a key and one without.
 */
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Data;
using JalmeTia.Data.InMemory;

namespace JalmeTia.Tests.Data;

public sealed class RegisterDeskTests : IDisposable
{
    private static readonly DateTimeOffset Nine = new(2026, 5, 4, 9, 0, 0, TimeSpan.Zero);
    private static readonly Operator Ada = new("u1", "Ada", OperatorKind.Admin);

    private readonly EphemeralRegisterSigner _front = new(1);
    private readonly EphemeralRegisterSigner _back = new(2);
    private readonly EphemeralRegisterSigner _newComputer = new(3);

    public void Dispose()
    {
        _front.Dispose();
        _back.Dispose();
        _newComputer.Dispose();
    }

    [Fact]
    public void Letting_in_and_taking_out_of_use_change_the_list_answer_the_computer_and_go_to_the_site()
    {
        var registers = new InMemoryRegisterListRepository(() => 1,
        [
            new RegisterRecord(1, [], "Front", null).Admit(_front.Identity.PublicKey, "Ada", Nine),
            new RegisterRecord(2, [], "Back", null).Admit(_back.Identity.PublicKey, "Ada", Nine),
        ]);
        var pairing = new InProcessPairing();
        var told = new List<RegisterEvent>();
        var desk = new RegisterDesk(registers, pairing, () => 1, () => Nine, told.Add);

        // The new computer asks to be admitted under its public key.
        pairing.Ask(new AdmissionRequest(_newComputer.Identity.PublicKey));
        // The test computes the pairing code from station 1 and the new computer's key.
        var code = new RegisterIdentity(1, _newComputer.Identity.PublicKey).PairingCode;
        // Find needs an open window, so OpenWindow comes first.
        var found = desk.Find(desk.OpenWindow(), code).Candidate!;
        // Replaces = 2 means letting the new computer in also takes register 2 out of use.
        desk.LetIn(found with { Replaces = 2 }, code, Ada);

        var admitted = pairing.TakeReply(_newComputer.Identity.PublicKey);
        // The new computer is numbered 3, after the existing 1 and 2.
        Assert.Equal(3, admitted!.Number);
        Assert.True(registers.Current().Find(2)!.IsOutOfUse);
        Assert.Equal(RegisterEventKind.Admit, told[^1].Kind);
        // The Admit event records the replaced station, 2.
        Assert.Equal(2, told[^1].Replaces!.Station);

        // Retiring register 3 marks it out of use, reports a Retire event that LastEvent holds as
        // the same instance, and returns text saying "out of use".
        var said = desk.Retire(3, "stolen from the counter", Ada);
        Assert.True(registers.Current().Find(3)!.IsOutOfUse);
        Assert.Equal(RegisterEventKind.Retire, told[^1].Kind);
        Assert.Same(told[^1], desk.LastEvent);
        Assert.Contains("out of use", said);
    }

    [Fact]
    public void Renaming_a_register_with_a_key_tells_the_site_and_one_without_a_key_renames_it_quietly()
    {
        var registers = new InMemoryRegisterListRepository(() => 1,
        [
            new RegisterRecord(1, [], "Front", null).Admit(_front.Identity.PublicKey, "Ada", Nine),
            new RegisterRecord(2, [], "Back", null),
        ]);
        var told = new List<RegisterEvent>();
        var desk = new RegisterDesk(registers, new InProcessPairing(), () => 1, () => Nine, told.Add);

        desk.Rename(1, "By the door", Ada);
        // Renaming a register with a key reports exactly one Rename event.
        Assert.Equal(RegisterEventKind.Rename, Assert.Single(told).Kind);

        desk.Rename(2, "Office", Ada);
        Assert.Equal("Office", registers.Current().Find(2)!.Name);
        // Renaming the keyless register changes its name but reports nothing, so there is still
        // one event.
        Assert.Single(told);
    }
}
