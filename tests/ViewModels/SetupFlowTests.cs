using System.Net;
using System.Text;
using JalmeTia.Core;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Devices.Fakes;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Security;
using JalmeTia.ViewModels.Setup;

namespace JalmeTia.Tests.ViewModels;

public sealed class SetupFlowTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "jt-setup-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>The site: a code for the ask, and the owner's approval at the first poll.</summary>
    private sealed class Site : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var body = request.RequestUri!.AbsolutePath == SiteActivation.StartPath
                ? "{\"id\":\"t1\",\"userCode\":\"7Q4K-2M9X\",\"approveAt\":\"the site\",\"pollSeconds\":1}"
                : "{\"status\":\"approved\",\"activation\":{\"customerKey\":\"SHOP-AB12-CD34\",\"registerName\":\"Front counter\",\"siteRegisterId\":\"r1\",\"licensed\":false}}";
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    [Fact]
    public async Task A_new_shop_is_activated_on_the_site_made_with_its_first_admin_and_recorded()
    {
        Directory.CreateDirectory(_folder);
        var clock = new SystemClock();
        var person = new DialogScript()
            .Then(d => ((ActivationViewModel)d).Running.Wait())
            .Then(d =>
            {
                var shop = (NewShopViewModel)d;
                shop.StoreName = "Harbor Antiques";
                shop.AdminName = "Ada";
                shop.State = shop.States[0];
                shop.Accept();
            })
            .Then(d =>
            {
                // The new PIN, and the same again.
                for (var entry = 0; entry < 2; entry++)
                {
                    foreach (var digit in "2580") ((NewPinViewModel)d).Type(digit);
                    d.Accept();
                }
            })
            .Then(d => d.Actions.Single(a => a.Gesture == "Y").Command.Execute(null));
        var recorded = new List<string>();
        var site = new SiteClient(new SiteOptions(SiteOptions.DefaultBaseUrl), () => clock.Now, new Site(), SiteRetry.None);
        var context = new SetupContext(Path.Combine(_folder, "shop.db"), person, clock,
            new SiteActivation(site, LicenceKeySet.BuiltIn), new DevelopmentKeyWrapper("test"), FakePlugins.Configuration(),
            recorded.Add, PinHasher.MinimumIterations, Wait: (_, _) => Task.CompletedTask)
        {
            StartWith = SetupChoice.NewShop,
        };

        var made = await SetupFlow.RunAsync(context);

        Assert.Equal(SetupChoice.NewShop, made!.Chosen);
        Assert.Contains("Harbor Antiques", made.Said);
        Assert.Contains("Ada is its first admin", made.Said);
        Assert.Equal([made.Said], recorded);
        Assert.True(File.Exists(context.DatabasePath));
        Assert.DoesNotContain(person.Shown, d => d.Title == SetupFlow.ProblemTitle);
    }
}
