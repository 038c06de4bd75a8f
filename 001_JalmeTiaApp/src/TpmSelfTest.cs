using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using JalmeTia.Core.Security;
using JalmeTia.Sync.Transport;

namespace JalmeTia.App;

/// <summary>Proves, on the machine that runs it, that the register's key rests in the Windows
/// Platform Crypto Provider (the TPM) and can be used and not taken. It checks that the key is
/// machine-wide and that its private half refuses every kind of export. A login without
/// administrator rights can sign with it, but cannot delete it or make such a key. The key also
/// holds a mutual TLS handshake as server and as client.
///
/// Writes what it found to tpm-selftest.txt in the folder given. Exit code 0 = everything
/// verified, 1 = something failed.</summary>
static class TpmSelfTest
{
    /// <summary>
    /// Runs every check even after one fails, so the report lists them all. Returns 0 only if every
    /// Check passed and nothing threw, else 1. The report is written in both cases.
    /// </summary>
    public static int Run(string folder)
    {
        Directory.CreateDirectory(folder);
        var lines = new List<string>();
        bool ok = true;

        void Check(string what, bool passed)
        {
            lines.Add((passed ? "OK    " : "FAIL  ") + what);
            // One failed check keeps ok false for the rest of the run. A later pass never resets
            // it.
            ok &= passed;
        }
        void Say(string what) => lines.Add("      " + what);

        try
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException(
                    "The TPM self-test proves Windows' Platform Crypto Provider, so it runs on Windows.");

            // Some checks run only without administrator rights, because an administrator may
            // delete the key or make a machine-wide one. For an administrator they are skipped,
            // not failed.
            using var who = WindowsIdentity.GetCurrent();
            bool admin = new WindowsPrincipal(who).IsInRole(WindowsBuiltInRole.Administrator);
            Say($"run by a Windows login {(admin ? "WITH" : "without")} administrator rights");

            // 1 - the keys the installer made ready in the TPM, and a new register identity that
            //     takes one of them.
            var platform = PlatformKeyStores.ForThisMachine();
            var spares = WindowsPlatformKeyStore.Spares();
            Check($"the installer made keys ready in the TPM: {spares.Count} ({string.Join(", ", spares)})",
                spares.Count > 0);

            // The keystore is in memory and takes no platform keys itself. The TPM key must come
            // through the platform argument, and the real register's store is not touched.
            var keystore = new InMemoryRegisterKeyStore(supportsPlatformKeys: false);
            var ring = new RegisterKeyring(JalmeTia.Data.Security.KeyWrappers.ForThisMachine(), keystore, 1,
                platform: platform);
            try
            {
                var identity = ring.Identity;
                var name = ring.PlatformKeyName;
                Check("a new register identity takes a key in the TPM (" + (name ?? ("none: " + ring.NotInPlatformReason)) + ")",
                    name != null);
                var mark = JalmeTia.Data.Security.KeyWrappers.ForThisMachine().Computer;
                Check("this computer has a mark for the keys it seals (its Windows installation's identifier, hashed)",
                    mark != null && mark.Length == KeyHome.MarkLength);
                // The stored record must equal exactly the stamped string of name, public key and
                // mark. Any extra field, such as something secret, makes the comparison fail.
                Check("what the register keeps names the key, its public half, this computer's mark and nothing secret (rkp:v1:<name>|p256:v1:...|on:<mark>)",
                    keystore.Load() == KeyHome.Stamp("rkp:v1:" + name + "|" + identity.PublicKey, mark));
                Check("Settings > About says \"" + JalmeTia.ViewModels.Settings.AboutWords.RegisterKeyLine(name != null) +
                      "\", and the security log says nothing",
                    name != null && ring.PlatformNotice == null);
                // Spares is read a second time after the identity took a key. The name must still
                // be listed, so creating the ring must not use up the spare.
                Check("taking it in memory did not mark it used: it is still ready",
                    name != null && WindowsPlatformKeyStore.Spares().Contains(name!));

                // 2 - the key in the TPM, opened by name: its own provider, machine-wide, and no
                //     way to take its private half out.
                using var direct = CngKey.Open(name, WindowsPlatformKeyStore.Provider,
                    CngKeyOpenOptions.MachineKey);
                // direct is the TPM key opened above. Signing and export attempts through ecdsa
                // reach the same key.
                using var ecdsa = new ECDsaCng(direct!);
                var withPublic = RegisterIdentity.From(1, ecdsa);
                Check("the register's identity is the public half of the key in the TPM (opened by name, machine-wide, by this login)",
                    withPublic.PublicKey == identity.PublicKey);
                Check($"the key is in the Platform Crypto Provider, machine-wide ({direct!.Provider}, machine key {direct.IsMachineKey})",
                    direct.Provider == WindowsPlatformKeyStore.Provider && direct.IsMachineKey);
                Check($"its export policy is none ({direct.ExportPolicy})",
                    direct.ExportPolicy == CngExportPolicies.None);
                // Refused is true only when the attempt throws CryptographicException or
                // UnauthorizedAccessException. An export that returns bytes counts as a failure,
                // and any other exception reaches the outer catch and fails the whole run.
                Check("its private half cannot be exported: as a private blob", Refused(() => direct.Export(CngKeyBlobFormat.EccPrivateBlob)));
                Check("... as PKCS#8", Refused(() => direct.Export(CngKeyBlobFormat.Pkcs8PrivateBlob)));
                Check("... as parameters", Refused(() => ecdsa.ExportParameters(true)));
                Check("... as an EC private key", Refused(ecdsa.ExportECPrivateKey));

                // 3 - a login without administrator rights cannot delete the key.
                if (!admin) Check("this login cannot delete it", Refused(direct.Delete));

                // 4 - twenty signatures made with the key, every one verified by the public half,
                //     and a signature for one purpose never passes as another's.
                var challenge = RandomNumberGenerator.GetBytes(32);
                // The timing is only reported. It is total milliseconds divided by 20 with integer
                // division, so 95 ms shows as 4 ms each.
                var clock = System.Diagnostics.Stopwatch.StartNew();
                bool allVerified = true;
                for (int i = 0; i < 20; i++)
                {
                    // The same challenge is signed each time. Every signature has to verify, not
                    // just the last one.
                    var sig = ring.Sign("entry", challenge);
                    allVerified &= RegisterSignatures.Verify(identity, "entry", challenge, sig);
                }
                Check($"{20} signatures made in the TPM, every one verified against the identity ({clock.ElapsedMilliseconds / 20} ms each)",
                    allVerified);
                // Signed as "entry" and checked as "challenge". This must not verify, which proves
                // the purpose is bound into the signature.
                Check("a signature for one purpose does not pass as another's",
                    !RegisterSignatures.Verify(identity, "challenge", challenge, ring.Sign("entry", challenge)));

                // 5 - a login without administrator rights is refused a machine-wide key in the TPM.
                if (!admin)
                    Check("this login cannot make a machine-wide key in the TPM (only the installer can)", Refused(() =>
                    {
                        // If the create ever succeeds, the key is deleted at once so the test
                        // leaves nothing behind. Refused then returns false.
                        var cngParams = new CngKeyCreationParameters { Provider = WindowsPlatformKeyStore.Provider, KeyCreationOptions = CngKeyCreationOptions.MachineKey };
                        using var made = CngKey.Create(CngAlgorithm.ECDsaP256,
                            "JalmeTia-register-selftest", cngParams);
                        made.Delete();
                    }));

                // 6 - a complete mutual TLS handshake between the TPM key and a software register,
                //     the TPM key both serving and dialling.
                var software = new EphemeralRegisterSigner(station: 2);
                try
                {
                    // There are four runs: TLS 1.2 or 1.3 together, then 1.2 alone, with the TPM
                    // key first serving and then dialling in each.
                    foreach (var protocols in new[] { SslProtocols.Tls12 | SslProtocols.Tls13, SslProtocols.Tls12 })
                    foreach (bool tpmServes in new[] { true, false })
                    {
                        var (detail, held) = Handshake(ring, software, tpmServes, protocols);
                        Check($"mutual TLS ({protocols}), the TPM key as the {(tpmServes ? "server" : "client")}: {detail}", held);
                    }
                }
                finally { software.Dispose(); }
            }
            finally { ring.Dispose(); }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any exception outside a Check, OutOfMemoryException excepted, is recorded as a
            // failure line and the report is still written.
            lines.Add("FAIL  " + ex.GetType().Name + ": " + ex.Message);
            ok = false;
        }

        lines.Add(ok ? "RESULT: OK" : "RESULT: FAILED");
        File.WriteAllLines(Path.Combine(folder, "tpm-selftest.txt"), lines);
        return ok ? 0 : 1;
    }

    private static bool Refused(Action action)
    {
        try
        {
            action();
            return false;
        }
        catch (Exception ex) when (ex is CryptographicException or UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>
    /// Lets an export call that returns a value be passed to Refused. The value is thrown away.
    /// </summary>
    private static bool Refused(Func<object?> action) => Refused(() => { action(); });

    /// <summary>One side serves with its certificate while the other dials, then a byte
    /// round-trip. The handshake held if mutual TLS held and each side named the other's
    /// register key.</summary>
    private static (string Detail, bool Held) Handshake(RegisterKeyring tpm, EphemeralRegisterSigner software,
        bool tpmServes, SslProtocols protocols)
    {
        var now = DateTimeOffset.UtcNow;
        // Both certificates are made at the same instant, so their validity windows start
        // together.
        using var serverCertificate = tpmServes ? tpm.Certificate(now) : software.Certificate(now);
        using var clientCertificate = tpmServes ? software.Certificate(now) : tpm.Certificate(now);
        string serverExpects = tpmServes ? software.Identity.PublicKey : tpm.Identity.PublicKey;
        string clientExpects = tpmServes ? tpm.Identity.PublicKey : software.Identity.PublicKey;

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Port 0 lets the system pick a free loopback port. It is read back once the listener has
        // started.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            async Task<(PeerVerdict Verdict, SslProtocols Protocol)> Served()
            {
                using var accepted = await listener.AcceptTcpClientAsync(timeout.Token).ConfigureAwait(false);
                var (ssl, peer) = await RegisterTls
                    .AuthenticateAsServerAsync(accepted.GetStream(), serverCertificate,
                        new TrustPolicy(key => Judge(serverExpects, key)), timeout.Token, protocols)
                    .ConfigureAwait(false);
                await using (ssl.ConfigureAwait(false))
                {
                    var one = new byte[1];
                    await ssl.ReadExactlyAsync(one, timeout.Token).ConfigureAwait(false);
                    await ssl.WriteAsync(one, timeout.Token).ConfigureAwait(false);
                    return (peer, ssl.SslProtocol);
                }
            }
            // The server side runs on another thread while this one dials. Both handshakes must
            // progress at once or neither finishes.
            var served = Task.Run(Served);

            using var dialled = new TcpClient();
            dialled.Connect(IPAddress.Loopback, port);
            // The client blocks synchronously. The 30-second timeout token also bounds the accept
            // and the server's reads, so a stalled handshake is cancelled rather than hanging.
            var (ssl, peer) = RegisterTls.AuthenticateAsClientAsync(dialled.GetStream(), clientCertificate,
                new TrustPolicy(key => Judge(clientExpects, key)), timeout.Token, protocols).GetAwaiter().GetResult();
            using (ssl)
            {
                // The one-byte echo proves data crosses in both directions after the handshake.
                // The server echoes whatever it reads, and 42 must come back.
                ssl.Write(new byte[1] { 42 });
                var one = new byte[1];
                ssl.ReadExactly(one);
                // Waits for the server task. A server-side exception surfaces here and is caught
                // below when it is of a listed type.
                var (sPeer, protocol) = served.GetAwaiter().GetResult();
                // Both sides must trust the peer, and each must have seen exactly the other's key,
                // not merely any key the policy allowed.
                bool held = one[0] == 42
                    && peer.Standing == PeerStanding.Trusted && sPeer.Standing == PeerStanding.Trusted
                    && peer.PublicKey == clientExpects && sPeer.PublicKey == serverExpects;
                return ($"{protocol}, each side saw the other's register key", held);
            }
        }
        catch (Exception ex) when (ex is IOException or AuthenticationException or SocketException
            or OperationCanceledException or CryptographicException)
        {
            return (ex.GetType().Name + ": " + ex.Message, false);
        }
        finally { listener.Stop(); }
    }

    /// <summary>Trusts only the register key expected.</summary>
    internal static PeerVerdict Judge(string expected, string key)
        => key == expected
            ? new PeerVerdict(PeerStanding.Trusted, 1, key, "")
            : PeerVerdict.Refuse(key, "not the key expected", false);
}
