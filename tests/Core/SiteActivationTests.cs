/*
 * Tests SiteActivation against a fake site that gives every HTTP call one fixed status and JSON
 * body, with retries off and a fixed clock. One test feeds it an approval whose licence was signed
 * by a key outside the built-in set. The other checks how a refused or accepted start is reported.
 * Both ephemeral signers are disposed after each test.
 */
using System.Net;
using System.Text;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;

namespace JalmeTia.Tests.Core;

public sealed class SiteActivationTests : IDisposable
{
    private const string Shop = "SHOP-AB12-CD34";
    private static readonly DateTimeOffset Now = new(2026, 5, 4, 9, 0, 0, TimeSpan.Zero);

    private readonly EphemeralRegisterSigner _stranger = new(1);
    private readonly EphemeralRegisterSigner _till = new(2);

    public void Dispose()
    {
        _stranger.Dispose();
        _till.Dispose();
    }

    /// <summary>The site, answering every call with one status and body.</summary>
    private sealed class Site(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
    }

    /// <summary>
    /// Builds an activation on the default site address, with the canned reply and
    /// LicenceKeySet.BuiltIn as the keys a licence must check against.
    /// </summary>
    private SiteActivation Activation(HttpStatusCode status, string body) => new(
        new SiteClient(new SiteOptions(SiteOptions.DefaultBaseUrl), () => Now, new Site(status, body), SiteRetry.None),
        LicenceKeySet.BuiltIn);

    private static readonly ActivationTicket Ticket = new(ActivationKind.AddRegister, "t1", "7Q4K-2M9X", "the site", Now.AddMinutes(30), TimeSpan.FromSeconds(5));

    /// <summary>
    /// Builds the body an approving site would send: a licence for this shop and the till's
    /// fingerprint, signed by signedBy. The licence text goes through the JSON serializer so it is
    /// escaped before being spliced in.
    /// </summary>
    private string Approved(IRegisterSigner signedBy)
    {
        var licence = LicenceDocuments.Sign(signedBy, LicenceDocuments.Licence(LicenceKeyId.Of(signedBy.Identity.PublicKey),
            Shop, _till.Identity.Fingerprint, 1, 2, Now.AddHours(-1), new string('a', 32)));
        return "{\"status\":\"approved\",\"activation\":{\"customerKey\":\"" + Shop
            + "\",\"registerName\":\"Back counter\",\"siteRegisterId\":\"r1\",\"licensed\":true},"
            + "\"licence\":{\"text\":" + System.Text.Json.JsonSerializer.Serialize(licence.Text)
            + ",\"signature\":\"" + licence.Signature + "\"}}";
    }

    [Fact]
    public async Task An_approval_whose_licence_does_not_check_here_is_not_taken()
    {
        // The stranger's key is not in the built-in set, so the approval is noted but its licence
        // is not taken. The state stays Waiting with no activation.
        var forged = await Activation(HttpStatusCode.OK, Approved(_stranger)).PollAsync(Ticket, _till, Now, CancellationToken.None);
        Assert.Equal(ActivationState.Waiting, forged.State);
        Assert.True(forged.SiteApproved);
        Assert.Null(forged.Activation);
        Assert.Contains("not taken", forged.LicenceNotTaken);
    }

    [Fact]
    public async Task A_refused_ask_says_whether_the_site_holds_the_key_already()
    {
        var request = new ActivationRequest(ActivationKind.NewShop, _till.Identity.PublicKey);

        // A 409 Conflict is read as the site holding the key already, while a 503 is a plain
        // failure with a reason.
        var taken = await Assert.ThrowsAsync<ActivationException>(() =>
            Activation(HttpStatusCode.Conflict, "{\"error\":\"already a register\"}").StartAsync(request, _till, CancellationToken.None));
        Assert.True(taken.AlreadyActivated);

        var down = await Assert.ThrowsAsync<ActivationException>(() =>
            Activation(HttpStatusCode.ServiceUnavailable, "{}").StartAsync(request, _till, CancellationToken.None));
        Assert.False(down.AlreadyActivated);
        Assert.NotNull(down.Failure);

        // A reply with no expiry gives a ticket whose ExpiresAt is DateTimeOffset.MaxValue.
        var ticket = await Activation(HttpStatusCode.OK, "{\"id\":\"t9\",\"userCode\":\"7Q4K-2M9X\",\"pollSeconds\":3}")
            .StartAsync(request, _till, CancellationToken.None);
        Assert.Equal("7Q4K-2M9X", ticket.UserCode);
        Assert.Equal(DateTimeOffset.MaxValue, ticket.ExpiresAt);
    }
}
