using System.Buffers.Binary;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using JalmeTia.Core.Diagnostics;
using JalmeTia.Core.Plugins;
using JalmeTia.Core.Security;
using JalmeTia.Data;
using JalmeTia.Data.Backup.Cloud;
using JalmeTia.Data.Email;
using JalmeTia.Data.InMemory;
using JalmeTia.Data.Issues;
using JalmeTia.Data.Security;
using JalmeTia.Data.Sqlite;
using JalmeTia.Data.Update;
using JalmeTia.Devices;
using JalmeTia.Devices.Fakes;
using JalmeTia.Devices.Printing;
using JalmeTia.Devices.Settings;
using JalmeTia.ViewModels;
using JalmeTia.ViewModels.Display;
using JalmeTia.ViewModels.Feedback;
using JalmeTia.ViewModels.Infrastructure;
using JalmeTia.ViewModels.Settings;

namespace JalmeTia.App;

/// <summary>
/// The secret settings sealed under the shop's key, and the shop's key wrapped to this computer, proven against
/// scratch databases rather than the register's real one.
/// <para>
/// The self-test contains no secret of its own: it makes up an imaginary pairing code and reads it back.
/// </para>
/// </summary>
internal static class SecretSelfTest
{
    public static int Run(string folder)
    {
        Directory.CreateDirectory(folder);
        var lines = new List<string>();
        var ok = true;

        // ok is combined with &=, so once any check fails the result stays FAILED.
        void Check(string what, bool passed) { lines.Add((passed ? "OK    " : "FAIL  ") + what); ok &= passed; }

        try
        {
            // DPAPI is Windows machinery; refuse cleanly elsewhere.
            if (!OperatingSystem.IsWindows())
            {
                // Thrown on purpose into the catch below, so the report still gets written and the
                // exit code is 1.
                throw new PlatformNotSupportedException("The secrets self-test proves DPAPI, so it runs on Windows.");
            }

            // THE keys' wrapping, as this register makes it here, and the development wrapper refused here.
            var wrapper = KeyWrappers.ForThisMachine();
            // Both checks are recorded rather than thrown, so one failure still lets the rest of
            // the run report.
            Check($"the keys are wrapped with: {wrapper.Description}", wrapper is DpapiKeyWrapper);
            var refused = false;
            // Construction alone is expected to throw on Windows; any other exception escapes to
            // the outer catch and fails the whole run.
            try { _ = new DevelopmentKeyWrapper(); }
            catch (PlatformNotSupportedException) { refused = true; }
            Check("the development key wrapper refuses to exist on Windows", refused);

            var raw = RandomNumberGenerator.GetBytes(32);
            var sealed_ = wrapper.Wrap(KeyPurpose.CompanyDataKey, raw);
            Check("a DPAPI-wrapped key is tagged dpapi-m:v1:", sealed_.StartsWith(DpapiKeyWrapper.Tag, StringComparison.Ordinal));
            Check("DPAPI unwraps it again, byte for byte", wrapper.Unwrap(KeyPurpose.CompanyDataKey, sealed_) is { } back && back.AsSpan().SequenceEqual(raw));
            // This only shows the raw key does not appear as plain base64 inside the wrapped
            // string.
            Check("the wrapped form does not hold the raw key", !sealed_.Contains(Convert.ToBase64String(raw), StringComparison.Ordinal));

            // It was made only as a comparison — it sits in no place the register reads a key from.
            var machineBlob = Convert.FromBase64String(sealed_[DpapiKeyWrapper.Tag.Length..]);
            // The comparison blob is sealed per-user on purpose, so its flag must read clear; it
            // is never stored, so no key home can pick it up.
            var perUserBlob = ProtectedData.Protect(raw, Encoding.UTF8.GetBytes("GarreFen self-test comparison"), DataProtectionScope.CurrentUser);
            Check("the DPAPI blob is sealed with the machine's key (CRYPTPROTECT_LOCAL_MACHINE set)", MachineScoped(machineBlob) == true);
            // This comparison is what proves the offset and the 0x4 mask are read from the right
            // place: if the machine blob passed only because the read was wrong, the per-user blob
            // would pass too and this check would fail.
            Check("a per-user blob made for comparison is not (the flag is read from the right place)", MachineScoped(perUserBlob) == false);

            // PURPOSE BINDING, through both halves of it: the right wrapping opens the right spot, and wearing one
            // purpose's wrapping in the other raw's spot opens nothing.
            var asRegisterKey = wrapper.Wrap(KeyPurpose.RegisterSigningKey, raw);
            Check("DPAPI refuses the company data key's wrapping as a register key", wrapper.Unwrap(KeyPurpose.RegisterSigningKey, sealed_) is null);
            Check("DPAPI refuses the register key's wrapping as the company data key", wrapper.Unwrap(KeyPurpose.CompanyDataKey, asRegisterKey) is null);
            Check("the register key's wrapping opens as the register key", wrapper.Unwrap(KeyPurpose.RegisterSigningKey, asRegisterKey) is { } asKey && asKey.AsSpan().SequenceEqual(raw));

            // Another application's: sealed for a different purpose's entropy, so it opens for nothing of ours.
            var elsewhere = DpapiKeyWrapper.Tag + Convert.ToBase64String(
                ProtectedData.Protect(raw, "not this app"u8.ToArray(), DataProtectionScope.LocalMachine));
            Check("DPAPI refuses a key wrapped for something else", wrapper.Unwrap(KeyPurpose.CompanyDataKey, elsewhere) is null);
            // A development-tagged string must be refused on sight, whatever it holds after the
            // tag.
            Check("DPAPI refuses a development-wrapped key", wrapper.Unwrap(KeyPurpose.CompanyDataKey, "dev:v2:" + new string('A', 8)) is null);

            // And the earlier build's per-user wrapping — opened no more. The register must STOP and name this.
            var stranded = "dpapi:v1:" + Convert.ToBase64String(
                ProtectedData.Protect(raw, Encoding.UTF8.GetBytes("GarreFen company data key v1"), DataProtectionScope.CurrentUser));
            Check("an earlier build's per-user wrapping is not opened", wrapper.Unwrap(KeyPurpose.CompanyDataKey, stranded) is null);
            // Recognition is checked both bare and under the "rk:v1:" prefix, and must not fire
            // for a current machine-wrapped key, or the register would stop for no reason.
            Check("an earlier build's per-user wrapping is recognised (the register stops and says so)",
                DpapiKeyWrapper.SealedToOneWindowsUser(stranded) && DpapiKeyWrapper.SealedToOneWindowsUser("rk:v1:" + stranded) && !DpapiKeyWrapper.SealedToOneWindowsUser(sealed_));

            // EVERY KEY THE REGISTER READS, with DPAPI universal: the real stores the register writes to, through the
            // services and the settings service, then back through both again — and a paired register is still paired.
            var jobCode = "SELFTEST-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)); // an imaginary code, made up here
            var storeA = Path.Combine(folder, "register-a.db");
            byte[] exportedKey;
            string companyKey;
            using (var stores = Open(storeA))
            {
                var services = Services(stores);
                var devices = Devices(services);
                devices.PaymentTerminal.Options.Items.Single(i => i.IsSecret).EnterSecret(jobCode);
                devices.Apply();
                Check("the terminal is paired with the code typed", Terminal(services).IsPairedWith(jobCode));

                // THE PROOF THE KEY IS THE UNIVERSAL ONE: the stored setting is its own "sk:v2:" — never a DPAPI
                // blob, never the code itself. (That this is not the old per-user wrapping is established where such
                // an entry is GIVEN — see "an earlier build's per-user wrapping is not opened" above.)
                var option = stores.Settings.Devices.PaymentTerminal.Options.GetSealed(FakePaymentTerminal.PairingCodeOption);
                Check("the stored pairing code is sealed under this register's key (sk:v2:<key id>:)",
                    CompanyKeyring.IsSealed(option) && services.Secrets.IsUnderCurrentKey(option));

                // THE COMPANY DATA KEY NOW IN THE DATABASE IS WRAPPED TO THE COMPUTER — with the universal key, and no
                // per-user wrapping, and the copy the wrapping was sealed on is named.
                companyKey = stores.CompanyDataKey.Load() ?? string.Empty;
                Check("the stored company data key is DPAPI-wrapped to the computer (dpapi-m:v1:)", companyKey.StartsWith(DpapiKeyWrapper.Tag, StringComparison.Ordinal));
                // The mark must be 16 bytes long and the same from a second ForThisMachine call,
                // or keys sealed today would not be recognised after a restart.
                Check("this computer has a mark for the keys it seals (its Windows installation's identifier, hashed)", wrapper.Computer is { Length: 16 } && wrapper.Computer == KeyWrappers.ForThisMachine().Computer);
                KeyHome.Record(companyKey, out var mark);
                // Record reads back the mark that the stored key ends with, so this check shows
                // the mark is written with the key, not only computed.
                Check("the stored company data key ends with this computer's mark", mark is { } seen && seen == wrapper.Computer);

                // ... and the register's own key the same way.
                using (var keyring = new RegisterKeyring(KeyWrappers.ForThisMachine(), stores.RegisterKey, () => stores.Database.Station, null, PlatformKeyStores.None))
                {
                    // Reading Identity forces the keyring to open the stored register key or make
                    // and store a new one, which line 131 then inspects.
                    _ = keyring.Identity; // opened or made
                }
                Check("the stored register key is DPAPI-wrapped to the computer (rk:v1:dpapi-m:v1:)", (stores.RegisterKey.Load() ?? string.Empty).StartsWith("rk:v1:" + DpapiKeyWrapper.Tag, StringComparison.Ordinal));

                // ... and the key exports for a backup of the company's private data.
                exportedKey = services.Secrets.ExportCompanyDataKeyForBackup() ?? Array.Empty<byte>();
                Check("the company data key can be exported for a backup", exportedKey.Length == 32);
                stores.Database.SnapshotTo(Path.Combine(folder, "register-a snapshot.db"));
            }

            // The register again — the source copy, a restart: the paired terminal comes back paired.
            using (var stores = Open(storeA))
            {
                var services = Services(stores);
                Check("after a restart the terminal reads the pairing code from the database", Terminal(services).IsPairedWith(jobCode));
                Check("Settings shows it as \"Set\", nothing more", Editor(services).SecretStatus == "Set");
                using var keyring = new RegisterKeyring(KeyWrappers.ForThisMachine(), stores.RegisterKey, () => stores.Database.Station, null, PlatformKeyStores.None);
                Check("after a restart the register key opens from the database", keyring.State == RegisterKeyState.Ready);
            }

            // Another computer's copy: the stored company data key carries another computer's mark, and the
            // backup's key restored onto it opens the data again.
            var storeB = Path.Combine(folder, "register-b.db");
            File.Copy(storeA, storeB);
            // SQLite in WAL mode may still hold recent writes in the "-wal" file; copying only the
            // main file could lose the saved pairing code and key.
            if (File.Exists(storeA + "-wal")) { File.Copy(storeA + "-wal", storeB + "-wal"); }

            var otherComputer = KeyHome.MarkOf("the secrets self-test's other computer");
            using (var fromOtherUser = Open(storeB))
            {
                // The saved key is a wrapping that opens for nothing of ours, stamped with another
                // computer's mark, so the keyring must report Unreadable rather than CouldNotOpen.
                fromOtherUser.CompanyDataKey.Save(KeyHome.Stamp(elsewhere, otherComputer)); // stamped as another computer's
                var services = Services(fromOtherUser);
                Check("a key another computer sealed is known for one (Unreadable)", services.Secrets.State == CompanyKeyState.Unreadable);
                var terminal = Terminal(services);
                Check("without the key the terminal treats the pairing code as not set", terminal.Pairing == SecretState.NotSet && !terminal.IsPairedWith(jobCode) && !terminal.Status.IsReady);
                Check("without the key Settings says \"Pairing code needs to be entered again on this register\"", Editor(services).SecretStatus == "Pairing code needs to be entered again on this register");

                // THE RESTORE UNLOCKS THIS COMPUTER: the backup's key, DPAPI-wrapped here afresh.
                services.Secrets.ImportCompanyDataKey(exportedKey);
                // Devices are applied again after the import, because they read the pairing code
                // while the key was still unreadable.
                services.Devices.Apply(fromOtherUser.Settings.Devices);
                Check("after importing the backup's key the terminal reads the pairing code", Terminal(services).IsPairedWith(jobCode));
                var rewrapped = fromOtherUser.CompanyDataKey.Load() ?? string.Empty;
                Check("the imported key is stored DPAPI-wrapped afresh, not the copied wrapping",
                    rewrapped.StartsWith(DpapiKeyWrapper.Tag, StringComparison.Ordinal) && rewrapped != companyKey && rewrapped != elsewhere);
            }
            using (var restoredSource = Open(storeB))
            {
                Check("after a restart the restored register still reads it", Terminal(Services(restoredSource)).IsPairedWith(jobCode));
            }

            // A key stamped as this computer's that does not open here — CouldNotOpen, and the register says EXACTLY
            // that instead of asking for the secrets again.
            var storeC = Path.Combine(folder, "register-c.db");
            File.Copy(storeA, storeC);
            // Same reason as the WAL copy above: the copy must carry every write made to
            // register-a.
            if (File.Exists(storeA + "-wal")) { File.Copy(storeA + "-wal", storeC + "-wal"); }
            using (var stores = Open(storeC))
            {
                // The stamp claims this computer while the wrapping inside cannot open for our
                // purpose, which is what separates CouldNotOpen from the Unreadable case of
                // another computer's stamp.
                var sealedHere = KeyHome.Stamp(elsewhere, wrapper.Computer);                                  // this computer's stamp — and a wrapping made for something else
                // The register key gets the same treatment, with its "rk:v1:" prefix, so its
                // keyring meets a familiar shape that still cannot open.
                var heldHere = KeyHome.Stamp(("rk:v1:" + elsewhere), wrapper.Computer);                        // the register key, stamped and all
                stores.CompanyDataKey.Save(sealedHere);
                var services = Services(stores);
                Check("this computer's company data key that does not open is CouldNotOpen, not another computer's", services.Secrets.State == CompanyKeyState.CouldNotOpen);
                Check("saving a secret then is refused in plain words", Refused(() => services.Secrets.Protect("not kept"),
                    "The key to the shop's private data could not be opened on this computer just now, so this was not saved. No new key was made. Try again in a moment; if it still says this, close the program and restart the computer."));
                // Export must give null here, since any key it could hand out would be one made up
                // after the real one failed to open.
                Check("no backup can carry a key made up for the moment", services.Secrets.ExportCompanyDataKeyForBackup() is null);
                // A refused key must stay untouched; replacing it here would strand every secret
                // sealed under the real one.
                Check("the stored company data key was left exactly as it was", stores.CompanyDataKey.Load() == sealedHere);
                // "is false" means the start-up check reports the failure through its callback but
                // lets the register run on.
                Check("the register opens all the same, and says so", KeysAtStart.CompanyKeyOpens(services.Secrets, _ => { }) is false);

                stores.RegisterKey.Save(heldHere);
                using var keyring = new RegisterKeyring(KeyWrappers.ForThisMachine(), stores.RegisterKey, () => stores.Database.Station, null, PlatformKeyStores.None);
                Check("this computer's register key that does not open is CouldNotOpen, not another computer's", keyring.State == RegisterKeyState.CouldNotOpen);
                Check("signing then is refused in plain words", Refused(() => RegisterSignatures.Sign(keyring, "entry", "x"),
                    "This register's own key could not be opened on this computer just now, so nothing new can be recorded. Nothing was changed. Close the program and start it again; if it still says this, restart the computer."));
                Check("the stored register key was left exactly as it was", stores.RegisterKey.Load() == heldHere);
                // Unlike the company key, a register key that does not open blocks start-up, so a
                // non-null refusal is expected.
                Check("the register does not open, and says why", KeysAtStart.RegisterKeyRefusal(keyring, storeC, _ => { }) is not null);
            }

            // THE SECRET GREP: no file of this scratch folder carries the pairing code, or the data key — raw, in
            // either encoding a re-write could have used, and base64.
            var secrets = new List<(string What, byte[] Bytes)>
            {
                ("the pairing code (UTF-8)", Encoding.UTF8.GetBytes(jobCode)),
                ("the pairing code (UTF-16)", Encoding.Unicode.GetBytes(jobCode)),
                ("the raw company data key", exportedKey),
                ("the raw company data key (base64)", Encoding.ASCII.GetBytes(Convert.ToBase64String(exportedKey))),
            };
            var filesToSearch = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
            foreach (var (what, bytes) in secrets)
            {
                // Every file is read in full for each secret, so the four searches cover the
                // databases, snapshot and WAL files alike; the report file is not yet written and
                // so is never searched.
                Check($"no file here holds {what} ({filesToSearch.Length} files searched)", filesToSearch.All(f => File.ReadAllBytes(f).AsSpan().IndexOf(bytes) < 0));
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            lines.Add("FAIL  " + ex.GetType().Name + ": " + ex.Message);
            ok = false;
        }

        lines.Add(ok ? "RESULT: OK" : "RESULT: FAILED");
        // The report is written last, so it also records a failure caught above; the exit code
        // follows it: 0 for OK, 1 for FAILED.
        File.WriteAllLines(Path.Combine(folder, "secret-selftest.txt"), lines);
        return ok ? 0 : 1;
    }

    /// <summary>Whether a DPAPI blob was sealed with CRYPTPROTECT_LOCAL_MACHINE — the flag is the u32 at its offset 40.</summary>
    private static bool? MachineScoped(byte[] blob) => blob.Length >= 44 ? (BinaryPrimitives.ReadUInt32LittleEndian(blob.AsSpan(40, 4)) & 0x4u) != 0 : null;

    /// <summary>Whether <paramref name="work"/> refuses with EXACTLY these plain words (<see cref="KeyNotOpenedException"/>).</summary>
    private static bool Refused(Action work, string words)
    {
        // Returning normally counts as not refused; any exception other than KeyNotOpenedException
        // escapes to the caller.
        try { work(); return false; }
        catch (KeyNotOpenedException ex) { return ex.Message == words; }
    }

    // --- The services a register runs on, against a scratch database path ---

    private static SqliteStores Open(string path) =>
        SqliteStores.Open(path, 1, 10422, SampleData.Store, FakePlugins.Configuration());

    /// <summary>
    /// Every call builds new services over the same stores, with a fresh in-memory key store, so
    /// each restart re-reads keys from the database only.
    /// </summary>
    private static RegisterServices Services(SqliteStores stores) => DatabaseServices.OnDatabase(
        RegisterServices.Simulated(new NoDialogs(), null, 1, null, null, false, null, null, false, null, 1000, null, null, null, null, null,
            new CompanyKeyring(KeyWrappers.ForThisMachine(), new InMemoryCompanyDataKeyStore(), null), false, false, true, null, false, null),
        stores);

    private static DevicesSectionViewModel Devices(RegisterServices s) =>
        new(s.Settings, s.Devices, s.Catalog, s.Printers, s.Folders, s.Secrets);

    /// <summary>
    /// Single throws unless exactly one option is secret, which ties the checks to a terminal with
    /// one pairing code.
    /// </summary>
    private static OptionEditorViewModel Editor(RegisterServices s) => Devices(s).PaymentTerminal.Options.Items.Single(i => i.IsSecret);

    /// <summary>The build's own payment terminal, unguarded — the type is the build's, so no checks ride it.</summary>
    private static FakePaymentTerminal Terminal(RegisterServices s) => (FakePaymentTerminal)PaymentTerminals.Unguarded(s.Devices.PaymentTerminal);

    private sealed class NoDialogs : IDialogService
    {
        /// <summary>
        /// Every dialog is answered false, so nothing the self-test triggers can be confirmed.
        /// </summary>
        public Task<bool> ShowAsync(DialogViewModel dialog) => Task.FromResult(false);
    }
}
