/*
 * Tests LicenceCheckIn against a handler that plays the site. One ephemeral signer signs licences
 * the way the site does; the other is this register, whose fingerprint the licence names. CheckIn
 * wires a LicenceDesk, a SiteClient with no retries and the network reported up, and the check-in
 * itself. All of them read the same fixed time, Nine.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Data;
using JalmeTia.Data.Site;

namespace JalmeTia.Tests.Data;

public sealed class LicenceCheckInTests : IDisposable
{
    private const string Shop = "SHOP-AB12-CD34";
    private static readonly DateTimeOffset Nine = new(2026, 5, 4, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Both signers belong to the test instance and are disposed with it.
    /// </summary>
    private readonly EphemeralRegisterSigner _licensing = new(1);
    private readonly EphemeralRegisterSigner _till = new(2);

    public void Dispose()
    {
        _licensing.Dispose();
        _till.Dispose();
    }

    /// <summary>The site: it answers a check-in with a licence for the key and nonce that asked, signed under a key of
    /// its own that this build does not ship, or is not there.</summary>
    private sealed class Site(EphemeralRegisterSigner licensing, string fingerprint, bool up) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A down site throws HttpRequestException, which the check-in reports as NotReached.
            if (!up) throw new HttpRequestException("no route to host");
            // The licence echoes the nonce the register sent with this request.
            var nonce = request.Headers.GetValues("X-Register-Nonce").Single();
            // The licence names the shop key and this register's fingerprint, is issued a minute
            // before Nine, and is signed by the licensing signer.
            var licence = LicenceDocuments.Sign(licensing, LicenceDocuments.Licence(LicenceKeyId.Of(licensing.Identity.PublicKey),
                Shop, fingerprint, 1, 2, Nine.AddMinutes(-1), nonce));
            var body = JsonSerializer.Serialize(new { status = "licensed", licence = new { text = licence.Text, signature = licence.Signature } });
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    private (LicenceCheckIn CheckIn, LicenceDesk Desk) CheckIn(bool siteUp)
    {
        var desk = new LicenceDesk(new InMemoryLicenceStore(),
            new LicenceTerms { CustomerKey = Shop, Activated = true },
            () => _till.Identity.Fingerprint, () => Nine);
        var site = new SiteClient(new SiteOptions(SiteOptions.DefaultBaseUrl), () => Nine,
            new Site(_licensing, _till.Identity.Fingerprint, siteUp), SiteRetry.None, networkAvailable: () => true);
        return (new LicenceCheckIn(site, _till, desk, () => Nine), desk);
    }

    [Fact]
    public async Task A_licence_the_site_sends_under_a_key_this_build_does_not_trust_is_not_taken_and_the_register_sells_nothing()
    {
        var (checkIn, desk) = CheckIn(siteUp: true);

        // Recent is false on the first ask.
        var (result, recent) = await checkIn.CheckInNowAsync();

        Assert.False(recent);
        // The site's answer is a licence, yet it is not taken: MaySell stays false and no licence
        // document is stored.
        Assert.Equal(LicenceCheckInKind.Licensed, result!.Answer.Kind);
        Assert.False(result.Taken);
        Assert.False(desk.Own.MaySell);
        Assert.Null(desk.OwnLicenceDocument);
    }

    [Fact]
    public async Task A_site_not_reached_is_tried_again_soon_and_a_second_ask_within_a_minute_is_not_sent()
    {
        var (checkIn, desk) = CheckIn(siteUp: false);

        var (result, _) = await checkIn.CheckInNowAsync();
        // The second call comes at the same instant, Nine.
        var (again, recent) = await checkIn.CheckInNowAsync();

        Assert.Equal(LicenceCheckInKind.NotReached, result!.Answer.Kind);
        Assert.False(result.Taken);
        // A failed ask sets the next try at Nine plus RetryAfter.
        Assert.Equal(Nine + LicenceCheckIn.RetryAfter, desk.CheckIn.NextTry);
        Assert.True(recent);
        // The second ask is not sent at all: recent is true and the result is null.
        Assert.Null(again);
        Assert.False(desk.Own.MaySell);
    }
}
