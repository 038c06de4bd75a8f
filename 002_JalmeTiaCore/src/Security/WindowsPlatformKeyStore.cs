using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace JalmeTia.Core.Security;

/// <summary>
/// The computer's own key chip (TPM 2.0). These names are the keys the register tool's installer made ready
/// earlier. A register adopts one of them the first time it starts after that.
/// </summary>
/// <remarks>
/// Register keys made on the TPM are ECDSA P-256. The name is where a key is found again: <c>CngKey.Open</c>
/// reopens it by that name as a machine key, shared by every account on the computer, just as
/// <see cref="WindowsPlatformKeyProvisioning.Make"/> created it.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class WindowsPlatformKeyStore : IPlatformKeyStore
{
    /// <summary>The Microsoft Platform Crypto Provider: keys that never leave this computer (the TPM).</summary>
    public static readonly CngProvider Provider = new("Microsoft Platform Crypto Provider");

    /// <summary>
    /// Where the keys the installer made ready are listed: a value for each name, its value the ISO-8601 UTC
    /// time it was made. Only the keys this computer's register tool made ready are listed; everything else in
    /// the TPM is left untouched.
    /// </summary>
    public const string SpareListKey = @"SOFTWARE\JalmeTia\RegisterKeys";

    /// <summary>Every key this computer's register tool makes ready in the TPM begins with this.</summary>
    public const string NamePrefix = "JalmeTia-register-";
    /// <summary>"TPM".</summary>
    public string Name => "TPM";

    /// <summary>Always offered.</summary>
    public bool Offered => true;

    /// <summary>
    /// The machine key with this name. Null if there is no such key, or it is not a P-256 key.
    /// </summary>
    public PlatformKey? Open(string name)
    {
        // A name that fails the check is never passed to the provider, so nothing outside this
        // tool's own keys is ever opened.
        if (!IsKeyName(name)) return null;
        try
        {
            // Silent means the provider must not show any prompt; a key that needs one fails and
            // lands in the catch below.
            using var key = CngKey.Open(name, Provider, CngKeyOpenOptions.MachineKey | CngKeyOpenOptions.Silent);
            var ecdsa = new ECDsaCng(key);
            // The wrapper takes its own handle to the key, so disposing the CngKey at the end of
            // this block leaves the returned ECDsaCng usable.
            if (ecdsa.KeySize != 256) { ecdsa.Dispose(); return null; } // this register's own keys, or none at all
            return new PlatformKey(name, ecdsa);
        }
        catch (CryptographicException) { return null; } // no such key this computer has — move along
    }

    /// <summary>
    /// One of the keys the installer made ready that the register can open and that is not
    /// <paramref name="notThis"/>; null, with the reason in <paramref name="whyNot"/>, if there is none.
    /// </summary>
    public PlatformKey? TakeSpare(string notThis, out string whyNot)
    {
        // An empty list also covers a registry that cannot be read, since Spares returns nothing
        // in that case.
        var listed = Spares();
        if (listed.Count == 0)
        {
            whyNot = "no key was made ready in the TPM by the installer (no TPM, or the installer could not use it)";
            return null;
        }
        // The oldest listed key that opens is taken; a listed name whose key is gone or is not
        // P-256 is skipped, not removed here.
        foreach (var name in listed.Where(s => s != notThis)) if (Open(name) is { } key) { whyNot = ""; return key; }
        whyNot = "the keys the installer made ready in the TPM could not be opened";
        return null;
    }

    /// <summary>
    /// Takes the name off the list of keys made ready. Returns false, with the reason in
    /// <paramref name="whyNot"/>, when the list could not be changed; a name that was not there is no failure.
    /// </summary>
    public bool MarkUsed(string name, out string whyNot)
    {
        try
        {
            // The 64-bit view is named every time, so a 32-bit process and a 64-bit one read and
            // write the same list.
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // Only QueryValues and SetValue are asked for, which is what the list's DACL grants
            // BUILTIN\Users, so a standard account can still strike its key.
            using var list = hive.OpenSubKey(SpareListKey, RegistryKeyPermissionCheck.ReadWriteSubTree,
                RegistryRights.QueryValues | RegistryRights.SetValue);
            // A missing list counts as success too: nothing is left to strike.
            list?.DeleteValue(name, throwOnMissingValue: false);
            whyNot = "";
            return true;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        { whyNot = $"the list of keys made ready could not be changed: {ex.Message}"; return false; }
    }

    /// <summary>Every key in the list, by name, oldest first, then by name.</summary>
    public static IReadOnlyList<string> Spares()
    {
        try
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var list = hive.OpenSubKey(SpareListKey);
            // Stamps are fixed-width UTC strings, so ordinal order is time order; a value that is
            // not a string sorts as null, ahead of all stamps.
            return list == null
                ? Array.Empty<string>()
                : [.. list.GetValueNames().Where(IsKeyName).OrderBy(n => list.GetValue(n) as string, StringComparer.Ordinal).ThenBy(n => n, StringComparer.Ordinal)];
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        { return Array.Empty<string>(); }
    }

    /// <summary>Only ever a name this computer's register tool made ready — never walked into whatever else is in the TPM.</summary>
    public static bool IsKeyName(string? name) => name is { Length: > 0 and <= 64 }
        && name.StartsWith(NamePrefix, StringComparison.Ordinal)
        && name.Length > NamePrefix.Length
        && name[NamePrefix.Length..].All(char.IsAsciiLetterOrDigit);

    /// <summary>A fresh, unpredictable name some other process is unlikely to step on.</summary>
    internal static string NewName() => NamePrefix + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));

    /// <summary>When a key was made — a moment in time and strings sort the same.</summary>
    internal static string Stamp(DateTimeOffset now) => now.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
}
