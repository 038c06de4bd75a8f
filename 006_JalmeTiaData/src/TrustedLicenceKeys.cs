using JalmeTia.Core;
using JalmeTia.Core.Site;

namespace JalmeTia.Data;

/// <summary>The licence keys this build reads a licence by.</summary>
public static class TrustedLicenceKeys
{
    /// <summary>
    /// The keys the build ships; a developer build also trusts <paramref name="extraKey"/>, and a
    /// release build never trusts anything but what it ships.
    /// </summary>
    public static LicenceKeySet Keys(bool developerBuild, string? extraKey)
        => developerBuild && extraKey is { Length: > 0 }
            ? LicenceKeySet.Built([.. GtKeys.LicencePublicKeys, extraKey], GtKeys.LicenceRetiredKeyIds, GtKeys.LicenceKeysSequence)
            : LicenceKeySet.BuiltIn;

    /// <summary>The keys for the build that is running.</summary>
    public static LicenceKeySet ForThisBuild()
        => Keys(BuildFlavour.DeveloperSwitches,
            ProgramSwitches.Variable(EnvironmentVariables.LicencePublicKey, Environment.GetEnvironmentVariable, BuildFlavour.DeveloperSwitches));
}
