using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace JalmeTia.Core.Security;

/// <summary>
/// Makes the keys in the TPM that <see cref="WindowsPlatformKeyStore"/> opens, and the list they are kept in,
/// with the access only the installer can set.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsPlatformKeyProvisioning
{
    /// <summary>How many keys are kept ready.</summary>
    public const int Wanted = 2;

    /// <summary>
    /// SYSTEM and administrators get full access to a key, BUILTIN\Users read.
    /// </summary>
    private const string KeyAccess = "D:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;GR;;;BU)";
    /// <summary>
    /// Full access for SYSTEM and administrators down the tree, read for BUILTIN\Users down the tree, and
    /// BUILTIN\Users may also set values on the list itself, so a register can take its key off the list.
    /// </summary>
    private const string ListAccess = "D:P(A;CI;KA;;;SY)(A;CI;KA;;;BA)(A;CI;KR;;;BU)(A;;0x2;;;BU)";
    /// <summary>The key's security descriptor property.</summary>
    private const string SecurityProperty = "Security Descr";
    /// <summary>Sets only the DACL of the key's security descriptor.</summary>
    private const CngPropertyOptions DaclSecurityInformation = (CngPropertyOptions)4; // SECURITY_INFORMATION.DACL_SECURITY_INFORMATION

    /// <summary>
    /// Tops the list up to <see cref="Wanted"/> keys this computer has in the TPM, making new ones when there
    /// are fewer.
    /// </summary>
    /// <remarks>
    /// Tops the list up rather than rebuilding it. A name in the list with no key behind it any longer is taken
    /// out of it.
    /// </remarks>
    public static string EnsureSpares(Func<DateTimeOffset> now)
    {
        ArgumentNullException.ThrowIfNull(now);
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // The parsed descriptor is protected (the P flag), so entries inherited from the parent
        // key do not widen access to the list.
        var access = new RegistrySecurity(); access.SetSecurityDescriptorSddlForm(ListAccess);
        hive.CreateSubKey(WindowsPlatformKeyStore.SpareListKey, RegistryKeyPermissionCheck.ReadWriteSubTree)?.Dispose();
        using var list = hive.OpenSubKey(WindowsPlatformKeyStore.SpareListKey, RegistryKeyPermissionCheck.ReadWriteSubTree,
                RegistryRights.ReadKey | RegistryRights.WriteKey | RegistryRights.ChangePermissions)
            ?? throw new UnauthorizedAccessException("The list of register keys could not be made.");
        list.SetAccessControl(access); // CreateSubKey leaves an already-existing one's permissions as they are

        // The list says what keys this computer has, not what keys were made here once before.
        var removed = 0;
        // A value whose name fails IsKeyName is dropped as well as one whose key no longer exists,
        // so the count below holds only real keys.
        foreach (var name in list.GetValueNames())
            if (!WindowsPlatformKeyStore.IsKeyName(name)
                || !CngKey.Exists(name, WindowsPlatformKeyStore.Provider, CngKeyOpenOptions.MachineKey))
            { list.DeleteValue(name, false); removed++; }

        // Names are read again after the pruning, so have counts only what survived it.
        var have = list.GetValueNames().Length;
        var made = 0;
        // A name goes in the list once its key has been made.
        for (; have + made < Wanted; made++)
        {
            // Each key is made before its name is written, so a failure part-way leaves an
            // unlisted key but never a listed name without a key.
            var name = WindowsPlatformKeyStore.NewName();
            // Only the key in the TPM is wanted here; the handle is disposed at once.
            using var key = Make(name);
            list.SetValue(name, WindowsPlatformKeyStore.Stamp(now()), RegistryValueKind.String);
        }
        // Flush writes the list out before the summary is returned.
        list.Flush();
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"register keys in the TPM: {have + made} ready for a new register on this computer ("
             + $"{made} made now{(removed > 0 ? $", {removed} listed but gone forgotten" : "")})");
    }

    /// <summary>
    /// Makes one machine key in the TPM, with <see cref="KeyAccess"/> as its DACL, not exportable, for signing.
    /// </summary>
    internal static CngKey Make(string name)
    {
        // SDDL becomes the binary self-relative form that the CNG property expects.
        var sd = new RawSecurityDescriptor(KeyAccess);
        var binary = new byte[sd.BinaryLength]; sd.GetBinaryForm(binary, 0);
        var parameters = new CngKeyCreationParameters
        {
            Provider = WindowsPlatformKeyStore.Provider, KeyCreationOptions = CngKeyCreationOptions.MachineKey,
            ExportPolicy = CngExportPolicies.None, KeyUsage = CngKeyUsages.Signing,
        };
        // Added before the key is created, so the DACL is in place from creation on.
        parameters.Parameters.Add(new CngProperty(SecurityProperty, binary, DaclSecurityInformation));
        // Create throws if the name already exists; NewName's random suffix makes that unlikely.
        return CngKey.Create(CngAlgorithm.ECDsaP256, name, parameters);
    }
}
