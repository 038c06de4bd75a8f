/*
 * Tests the setup flow against fakes for the vendor's site and the key-lock service. The first
 * test drives activation against a site that refuses, and checks that no shop database is created
 * and nothing is recorded. The second locks a data key for the owner, and checks that an escrow
 * copy is sent and a password-opened lock is stored. Dialogs are answered by a DialogScript, and
 * timing is removed by a no-op wait and no retries.
 */
using System.Net;
using System.Text;
using JalmeTia.Core;
using JalmeTia.Core.Backup;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Data.Backup;
using JalmeTia.Devices.Fakes;
using JalmeTia.ViewModels.Dialogs;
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

    /// <summary>The vendor's site as this machine has it: it hands out a code for the ask, and refuses.</summary>
    private sealed class Site : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The start path gets an answer with a user code and a one-second poll interval. Every
            // other request, including each poll, gets a refused status.
            var body = request.RequestUri!.AbsolutePath == SiteActivation.StartPath
                ? "{\"id\":\"t1\",\"userCode\":\"7Q4K-2M9X\",\"approveAt\":\"the site\",\"pollSeconds\":1}"
                : "{\"status\":\"refused\"}";
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    [Fact]
    public async Task A_new_shop_the_site_refuses_is_not_made()
    {
        Directory.CreateDirectory(_folder);
        var clock = new SystemClock();
        ActivationViewModel? asked = null;
        var person = new DialogScript()
            .Then(d =>
            {
                asked = (ActivationViewModel)d;
                // The script waits until activation is running before cancelling, so the refused
                // status has been set by the time Status is checked.
                asked.Running.Wait();
                d.Cancel();
            });
        var recorded = new List<string>();
        // The fake handler takes every HTTP request. SiteRetry.None makes the refusal final at
        // once.
        var site = new SiteClient(new SiteOptions(SiteOptions.DefaultBaseUrl), () => clock.Now, new Site(), SiteRetry.None);
        // The minimum PIN hash iterations and a Wait that completes at once keep the test fast.
        // recorded.Add collects anything the flow records, and it must stay empty on refusal.
        var context = new SetupContext(Path.Combine(_folder, "shop.db"), person, clock,
            new SiteActivation(site, LicenceKeySet.BuiltIn), new DevelopmentKeyWrapper("test"), FakePlugins.Configuration(),
            recorded.Add, PinHasher.MinimumIterations, Wait: (_, _) => Task.CompletedTask)
        {
            StartWith = SetupChoice.NewShop,
        };

        var made = await SetupFlow.RunAsync(context);

        Assert.NotEqual(SetupChoice.NewShop, made?.Chosen);
        Assert.Contains("refused", asked!.Status, StringComparison.OrdinalIgnoreCase);
        Assert.Empty(recorded);
        // The database path must not exist afterwards, which shows nothing was written before the
        // site answered.
        Assert.False(File.Exists(context.DatabasePath));
    }

    /// <summary>GALBERIX's site as the lock sees it: it keeps what it is sent.</summary>
    private sealed class Locks : ICompanyKeyLocks
    {
        public List<string> Escrowed { get; } = [];
        public List<LockedCompanyKey> Stored { get; } = [];

        /// <summary>
        /// The status reports no held copies, and its flag is always true.
        /// </summary>
        public Task<CompanyKeyLockStatus> CompanyKeyLockStatusAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new CompanyKeyLockStatus(new Dictionary<string, HeldCopy>(), true));

        public Task<DateTimeOffset> StoreCompanyKeyLockAsync(LockedCompanyKey locked, string ownerCode, CancellationToken cancellationToken = default)
        {
            Stored.Add(locked);
            // The returned time is fixed at the Unix epoch because the test does not look at it.
            return Task.FromResult(DateTimeOffset.UnixEpoch);
        }

        public Task<IReadOnlyList<LockedCompanyKey>> FetchCompanyKeyLocksAsync(string ownerCode, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<LockedCompanyKey>>(Stored);

        public Task<bool> EscrowAsync(string keyId, string sealedKey, CancellationToken cancellationToken = default)
        {
            Escrowed.Add(sealedKey);
            return Task.FromResult(true);
        }
    }

    [Fact]
    public async Task Restore_by_sign_in_set_up_by_the_owner_sends_the_escrow_copy_and_keeps_the_password_lock()
    {
        // The data key is the 32 bytes 1 through 32, so the bytes opened from the lock can be
        // compared exactly.
        var dataKey = Enumerable.Range(1, 32).Select(b => (byte)b).ToArray();
        var locks = new Locks();
        var person = new DialogScript().Then(d =>
        {
            // The owner screen is given the same password twice plus a code, then accepted. The
            // flow then sends the escrow copy and stores the lock.
            var screen = (OwnerPasswordViewModel)d;
            screen.EnterPassword("corner booth 14");
            screen.EnterAgain("corner booth 14");
            screen.Code = "482931";
            d.Accept();
        });

        var said = await SetupFlow.LockForOwnerAsync(person, locks, dataKey);

        Assert.StartsWith("A copy of the shop's key is kept", said);
        Assert.StartsWith(EscrowSeal.Tag, Assert.Single(locks.Escrowed));
        // Opening the single stored lock with the owner's password must give back the original 32
        // bytes.
        Assert.Equal(dataKey, CompanyKeyLock.Open(Assert.Single(locks.Stored), "corner booth 14"));
    }
}
