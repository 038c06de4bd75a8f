/*
 * Tests what the register accepts on the site's signed word: licences, seat statements, site
 * instructions and a reset of the shared admin PIN. The site is played by an ephemeral signer
 * whose public key is the only one in Keys. The till's fingerprint is the register those documents
 * name.
 */
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;

namespace JalmeTia.Tests.Core;

public sealed class SiteWordTests : IDisposable
{
    private const string Shop = "SHOP-AB12-CD34";
    private static readonly DateTimeOffset Issued = new(2026, 5, 4, 9, 0, 0, TimeSpan.Zero);

    private readonly EphemeralRegisterSigner _site = new(1);
    private readonly EphemeralRegisterSigner _till = new(2);

    public void Dispose()
    {
        _site.Dispose();
        _till.Dispose();
    }

    private LicenceKeySet Keys => LicenceKeySet.Built([_site.Identity.PublicKey], [], 0);
    private string KeyId => LicenceKeyId.Of(_site.Identity.PublicKey);
    private string Till => _till.Identity.Fingerprint;

    [Fact]
    public void A_licence_is_refused_on_its_sixtieth_day_for_another_shop_and_under_a_key_this_build_does_not_ship()
    {
        // A licence for this shop and till, issued at Issued. The test expects it to have run out
        // by day 60, to be signed under an unknown key for the built-in set, and to be no licence
        // for another shop.
        var licence = LicenceDocuments.Sign(_site, LicenceDocuments.Licence(KeyId, Shop, Till, 1, 2, Issued, new string('a', 32)));

        Assert.Equal(LicenceStanding.RanOut, LicenceRule.Own(Keys, Shop, Till, licence, null, Issued.AddDays(60)).Standing);
        Assert.Equal(LicenceProblem.UnknownKey, LicenceRule.Own(LicenceKeySet.BuiltIn, Shop, Till, licence, null, Issued.AddDays(1)).Problem);
        var elsewhere = LicenceRule.Own(Keys, "SHOP-ZZ99-ZZ99", Till, licence, null, Issued.AddDays(1));
        Assert.Equal((LicenceStanding.NoLicence, LicenceProblem.OtherCustomer), (elsewhere.Standing, elsewhere.Problem));
    }

    [Fact]
    public void A_seat_statement_issued_since_the_licence_and_leaving_the_register_out_stops_its_selling()
    {
        var licence = LicenceDocuments.Sign(_site, LicenceDocuments.Licence(KeyId, Shop, Till, 1, 2, Issued, new string('a', 32)));
        var someoneElse = new SeatHolder(new string('b', 64), 1);
        // The seat statement is issued an hour after the licence and lists only another holder, so
        // the till reads as having no seat.
        var later = LicenceDocuments.Sign(_site, LicenceDocuments.Seats(KeyId, Shop, Issued.AddHours(1), 1, [someoneElse]));

        Assert.Equal(LicenceStanding.NoSeat, LicenceRule.Own(Keys, Shop, Till, licence, later, Issued.AddDays(1)).Standing);
    }

    [Fact]
    public void A_site_instruction_is_read_only_as_signed_for_this_shop()
    {
        // The instruction names this shop and the till's fingerprint. Canonical gives the text
        // that is signed under the purpose site-instruction.
        var told = new SiteInstruction(KeyId, Shop, 7, "retire-register", Till, "none", LicenceDocuments.Time(Issued), "reported stolen");
        var signed = LicenceDocuments.Sign(_site, "site-instruction", told.Canonical());

        var check = SiteInstruction.Verify(signed, Keys, Shop);
        Assert.True(check.Good);
        Assert.Equal(told, check.Instruction);
        Assert.Equal(LicenceProblem.OtherCustomer, SiteInstruction.Verify(signed, Keys, "SHOP-ZZ99-ZZ99").Problem);
        // Changing a word breaks the signature, while one extra trailing newline is reported as
        // Malformed instead.
        Assert.Equal(LicenceProblem.BadSignature,
            SiteInstruction.Verify(signed with { Text = signed.Text.Replace("reported stolen", "reported lost") }, Keys, Shop).Problem);
        Assert.Equal(LicenceProblem.Malformed, SiteInstruction.Verify(signed with { Text = signed.Text + "\n" }, Keys, Shop).Problem);

        // Signed before the site bound its instructions to what a register held: no predecessor.
        var unbound = told with { Predecessor = null, Register = null };
        Assert.Equal(unbound, SiteInstruction.Parse(unbound.Canonical()));
        Assert.False(unbound.NamesRegister);
    }

    [Fact]
    public void The_shared_admin_pin_is_set_afresh_on_the_sites_word()
    {
        // The vault uses an in-memory credential store, a clock fixed at Issued and 1000
        // iterations, and its sharedAdminPin switch returns true.
        var vault = new PinVault(new InMemoryCredentialStore(), new JalmeTia.Tests.ViewModels.DialogScript.Clock(Issued),
            iterations: 1000, sharedAdminPin: () => true);
        vault.SetSharedAdminPin("4821");

        // Setting the shared PIN leaves exactly one resettable user. ResetPinOnGtWord takes a
        // pin-reset document signed by the site, after which the new PIN passes CheckAdmin.
        var shared = Assert.Single(vault.ResettableUsers);
        vault.ResetPinOnGtWord(shared.Id, "5937", LicenceDocuments.Sign(_site, "pin-reset", "reset"), "support");

        Assert.True(vault.CheckAdmin("5937").IsCorrect);
    }
}
