/*
 * Tests RegisterList, the numbered set of registers a shop holds. It covers admitting a new
 * register by its pairing code, retiring one at a counter point, name clashes, and noting
 * registers the site has taken out of use. Founded builds a list holding register 1, admitted from
 * a fresh ephemeral key. Each test disposes that signer.
 */
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;

namespace JalmeTia.Tests.Core;

public sealed class RegisterListTests
{
    private static readonly DateTimeOffset Monday = new(2026, 5, 4, 9, 0, 0, TimeSpan.Zero);

    private static (RegisterList List, EphemeralRegisterSigner First) Founded()
    {
        var first = new EphemeralRegisterSigner(1);
        var founding = new RegisterRecord(1, [], null, null).Admit(first.Identity.PublicKey, "Ada", Monday);
        return (new RegisterList([founding]), first);
    }

    [Fact]
    public void A_new_register_is_added_on_the_code_its_screen_shows_and_takes_the_next_number()
    {
        var (list, first) = Founded();
        using var _ = first;
        using var joining = new EphemeralRegisterSigner(1);
        var request = new AdmissionRequest(joining.Identity.PublicKey, Name: "Back room");

        // A code other than the joining key's own pairing code is refused. The right code in lower
        // case is accepted, so matching ignores case.
        Assert.Throws<InvalidOperationException>(() =>
            RegisterNumbering.Admit(list, request, "2222-2222-2222", "Ada", Monday, 1, _ => 0));
        var (after, admission) = RegisterNumbering.Admit(list, request, request.PairingCode.ToLowerInvariant(), "Ada", Monday, 1, _ => 0);

        // Register 1 exists, so the newcomer is numbered 2 and its label carries its name.
        Assert.Equal(2, admission.Number);
        Assert.Equal("Register 2 (Back room)", after.Label(2));
        Assert.True(after.Admits(2));
        // Admitting the same request again into the list that already holds it throws.
        Assert.Throws<InvalidOperationException>(() =>
            RegisterNumbering.Admit(after, request, request.PairingCode, "Ada", Monday, 2, _ => 0));
    }

    [Fact]
    public void A_retired_register_counts_up_to_its_retirement_point_and_no_further()
    {
        var (list, first) = Founded();
        using var _ = first;
        // Register 1 is retired at point 40, so the test expects point 40 still to be accepted and
        // point 41 to be revoked.
        var retired = list.With([list.Find(1)!.Retire(40, "Ada", Monday, reason: "stolen")]);

        Assert.Equal(TrustVerdict.Accepted, retired.Check(first.Identity, 40));
        Assert.Equal(TrustVerdict.Revoked, retired.Check(first.Identity, 41));
        // An identity whose Station is changed to 5 matches no register in the list.
        Assert.Equal(TrustVerdict.UnknownRegister, retired.Check(first.Identity with { Station = 5 }, 1));
        Assert.Null(retired.Find(1)!.Current);
        Assert.Equal("Out of use", retired.Find(1)!.Status);
        Assert.NotNull(retired.WhyNotAdmitted(1));
        // The retired number 1 is not handed out again, so NextNumber gives 2.
        Assert.Equal(2, retired.NextNumber(0));
    }

    [Fact]
    public void A_name_another_register_goes_by_is_taken_whatever_its_case()
    {
        var list = new RegisterList([new RegisterRecord(1, [], "Front", null), new RegisterRecord(2, [], null, null)]);

        // The name is trimmed and compared without case, and another register's default name
        // counts as taken too. Passing 1 lets register 1 keep its own name.
        Assert.Equal("Register 1 (Front) is called front already.", list.NameTaken(" front "));
        Assert.NotNull(list.NameTaken("Register 2"));
        Assert.Null(list.NameTaken("Front", 1));
        Assert.True(RegisterRecord.IsDefaultName(" Register 7 "));
    }

    [Fact]
    public void A_till_the_site_lists_as_taken_out_of_use_twice_is_noted_once()
    {
        var (list, first) = Founded();
        using var _ = first;
        var revoked = new SiteRegister(first.Identity.Fingerprint, first.Identity.PublicKey, null, null, 1, Monday, Monday.AddDays(1), "stolen");
        // The site lists the same register twice, with different revoked times. RetiredOnSite
        // reports it once and flags it as this register.
        var site = new SiteRegisterList(Monday, null, [revoked, revoked with { RevokedAt = Monday.AddDays(2) }], 2, 1);

        var retired = Assert.Single(SiteRegisterNews.RetiredOnSite(list, site, 1));
        Assert.True(retired.IsThisRegister);
    }
}
