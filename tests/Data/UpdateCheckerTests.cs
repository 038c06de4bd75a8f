/*
 * Tests the update checker against an in-memory site that serves one signed release manifest and
 * its installer bytes. It also uses a code-signature check whose verdict is fixed per test, and a
 * launcher that records whether its helper started. Each test builds a checker through Checker,
 * which trusts only the public key of _release. A manifest signed with _stranger must stop before
 * any download, and an installer that fails the code-signature check must be neither offered nor
 * left in the folder. A release that passes both checks is handed to the helper through a request
 * file and a handed-over file in the temporary folder.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;
using JalmeTia.Core.Update;
using JalmeTia.Data.Site;
using JalmeTia.Data.Update;

namespace JalmeTia.Tests.Data;

public sealed class UpdateCheckerTests : IDisposable
{
    /// <summary>
    /// Fixed clock handed to the checker, so results do not depend on the machine's time.
    /// </summary>
    private static readonly DateTimeOffset Nine = new(2026, 5, 4, 9, 0, 0, TimeSpan.Zero);
    private static readonly byte[] Installer = [1, 2, 3, 4, 5, 6, 7, 8];

    /// <summary>
    /// Two independent signers: Checker trusts only the public key of _release, so a signature by
    /// _stranger must be rejected.
    /// </summary>
    private readonly EphemeralRegisterSigner _release = new(1);
    private readonly EphemeralRegisterSigner _stranger = new(1);
    /// <summary>
    /// Unique per test instance; Dispose removes it along with everything the checker wrote into
    /// it.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "jt-updates-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        _release.Dispose();
        _stranger.Dispose();
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>The site: the check names one release, signed by whoever is given, and the download is its installer.</summary>
    private sealed class Site(string manifest, string signature) : ISignedSiteHttp
    {
        public Uri BaseAddress { get; } = new("https://reg.example/");
        public int Downloads { get; private set; }

        /// <summary>
        /// Answers every request, whatever its method or path, with the same manifest, signature
        /// and download path.
        /// </summary>
        public Task<HttpResponseMessage> SendAsync(HttpMethod method, string pathWithQuery, HttpContent body, string bodySha256,
            IReadOnlyDictionary<string, string>? extraHeaders = null, CancellationToken cancellationToken = default, long maxResponseBytes = 2097152)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(JsonSerializer.Serialize(new { manifest, signature, download = "/files/setup.exe" })),
            });

        /// <summary>
        /// Counts fetches so a test can show that a rejected manifest never led to downloading the
        /// installer.
        /// </summary>
        public Task<HttpResponseMessage> GetPublicAsync(string pathWithQuery, CancellationToken cancellationToken = default, long maxResponseBytes = 2097152)
        {
            Downloads++;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Installer) });
        }
    }

    private sealed class Signatures(bool valid) : IInstallerSignature
    {
        /// <summary>
        /// The verdict is fixed at construction: a valid check names InstallerCheck.Publisher, and
        /// an invalid one names no publisher.
        /// </summary>
        public SignatureCheck Check(string path) => new(valid, valid ? InstallerCheck.Publisher : null, valid ? "signed" : "not signed");
    }

    private sealed class Launcher : IUpdateLauncher
    {
        public bool HelperStarted { get; private set; }
        /// <summary>
        /// Returns a waiter that always reports waiting and whose Cancel does nothing.
        /// </summary>
        public IStartedWaiter RestartWhenDone(string requestId, int processId, string program, string note) => new Waiter();
        public void StartHelper() => HelperStarted = true;
        private sealed class Waiter : IStartedWaiter
        {
            public bool Waiting => true;
            public void Cancel() { }
        }
    }

    /// <summary>
    /// The manifest carries the SHA-256 hex and length of Installer, so the bytes the site serves
    /// match it. Its canonical text is what signedBy signs under the site-release label.
    /// </summary>
    private (UpdateChecker Checker, Site Site, Launcher Launcher) Checker(IRegisterSigner signedBy, bool codeSigned)
    {
        var manifest = new ReleaseManifest("9.0.0", "setup.exe", Convert.ToHexStringLower(SHA256.HashData(Installer)), Installer.Length,
            "1.0.0", "2026-05-01T00:00:00Z", "Faster end of day.", ReleaseBuild: true).Canonical();
        var site = new Site(manifest, RegisterSignatures.Sign(signedBy, "site-release", manifest));
        var launcher = new Launcher();
        var parts = new UpdateParts(new Signatures(codeSigned), launcher, new InMemoryUpdateOutcomes(), "JalmeTia.App");
        // The checker runs as version 1.0.0 and trusts only the key of _release, whichever signer
        // produced the manifest's signature.
        return (new UpdateChecker(site, _release.Identity.PublicKey, "1.0.0", () => Nine, _folder, null, null, parts), site, launcher);
    }

    [Fact]
    public async Task Only_a_release_signed_by_the_release_key_and_a_genuine_installer_is_offered()
    {
        var (forged, forgedSite, _) = Checker(_stranger, codeSigned: true);
        await forged.CheckAsync();
        // No download at all: the signature is rejected before the installer is fetched.
        Assert.Equal(0, forgedSite.Downloads);
        Assert.Null(forged.Ready());

        var (unsigned, _, _) = Checker(_release, codeSigned: false);
        var check = await unsigned.CheckAsync();
        Assert.Null(unsigned.Ready());
        Assert.Contains("code signature", check.Message);
        // The installer that failed its code-signature check is not left behind in the folder.
        Assert.False(File.Exists(Path.Combine(_folder, "setup.exe")));
    }

    [Fact]
    public async Task A_checked_release_is_handed_to_the_update_helper_with_its_request()
    {
        var (checker, _, launcher) = Checker(_release, codeSigned: true);
        var handedOver = false;
        checker.HandedOver += (_, _) => handedOver = true;

        await checker.CheckAsync();
        Assert.Equal("9.0.0", checker.Ready()!.Version);
        var start = await checker.StartUpdateAsync();

        Assert.True(start.Started);
        Assert.True(launcher.HelperStarted);
        Assert.True(handedOver);
        // The request file the helper reads must carry exactly the manifest the checker holds
        // pending, and the handed-over file records that request's id together with the version.
        var request = UpdateRequest.Parse(File.ReadAllText(Path.Combine(_folder, UpdateRequest.FileName)));
        Assert.Equal(checker.State.PendingManifest, request!.Manifest);
        Assert.Equal((request.Id, "9.0.0"), HandedOverFile.Read(_folder));
    }
}
