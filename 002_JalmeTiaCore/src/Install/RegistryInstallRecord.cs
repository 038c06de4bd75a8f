using System.Runtime.Versioning;

using Microsoft.Win32;

namespace JalmeTia.Core.Install;

/// <summary>
/// The real install record: values in the Windows registry, 64-bit view,
/// on the machine (one install per machine).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RegistryInstallRecord : IInstallRecord
{
    /// <summary>The key older installs kept their values under.</summary>
    private const string LegacyKey =
        @"SOFTWARE\SelroMex LLC\JalnoVio";

    public string? Read(string name) => ReadFrom(ProgramIdentity.MachineKey, name);

    public string? ReadLegacy(string name) => ReadFrom(LegacyKey, name);

    /// <summary>
    /// A value under <paramref name="path"/>. A missing key, or no access to
    /// it, reads as nothing, so the data home falls back rather than
    /// stopping the program.
    /// </summary>
    private static string? ReadFrom(string path, string name)
    {
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(path);
            // A value that is not a string reads as null.
            return key?.GetValue(name) as string;
        }
        catch (Exception ex) when (
            ex is System.Security.SecurityException
                or UnauthorizedAccessException
                or IOException)
        {
            // Read errors become null, so the caller falls back to the default folder.
            return null;
        }
    }

    public void Write(string name, string value)
    {
        using var hklm = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine, RegistryView.Registry64);
        // Always written under the current key. The legacy key is only read.
        using var key = hklm.CreateSubKey(
            ProgramIdentity.MachineKey, writable: true);
        key.SetValue(name, value, RegistryValueKind.String);
        // The value is on the disk before this returns.
        key.Flush();
    }

    public void Delete(string name)
    {
        using var hklm = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.OpenSubKey(ProgramIdentity.MachineKey, writable: true);
        if (key is null) return;
        // A missing value is not an error, so clearing an absent journal succeeds.
        key.DeleteValue(name, throwOnMissingValue: false);
        // The delete reaches the disk before this returns, as Write does.
        key.Flush();
    }
}
