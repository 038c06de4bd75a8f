using System.Security.Cryptography;
using JalmeTia.Core.Site;

namespace JalmeTia.Core.Update;

/// <summary>
/// What a signature check says about a file: whether its code signature is accepted at all,
/// who the signature names, and a warning it may still carry. A check that cannot run is the
/// trouble, never a pass.
/// </summary>
public sealed record SignatureCheck(bool Valid, string? Signer, string Said)
{
    public string? Warning { get; init; }
}

/// <summary>How an update file was judged, in one value that is never half-built.</summary>
public sealed record InstallerVerdict(ReleaseManifest? Manifest, string? Refused)
{
    /// <summary>
    /// A refusing verdict.
    /// </summary>
    /// <param name="why">Why not.</param>
    /// <param name="manifest">The manifest read, if one was.</param>
    /// <returns>A refusing verdict carrying the message and the manifest, if one was read.</returns>
    public static InstallerVerdict No(string why, ReleaseManifest? manifest = null) =>
        new(manifest, why);

    /// <summary>Whether the file and its signature were accepted.</summary>
    public bool Passed => Refused is null && Manifest is not null;
}

/// <summary>
/// What the updater makes of an update file: it must be the one the release key signed, named
/// and measured as its manifest says, and a properly signed installer.
/// </summary>
public static class InstallerCheck
{
    /// <summary>The publisher the installer's code signature must name.</summary>
    public const string Publisher = "Larkspur Retail Software Ltd";

    // The refusal a manifest earns that does not say it is a release build: only a release build
    // is ever installed.
    public const string NotAReleaseBuild =
        "its manifest does not say it is a Release build (no \"build: release\" line): a developer build is never installed";

    /// <summary>
    /// Decides everything about a file about to be installed: the manifest <em>and</em> its
    /// signature under the key this register trusts, the file's name, size and SHA-256 against
    /// that manifest, the installer's own code signature, its signer, and a newer version.
    /// </summary>
    public static InstallerVerdict Verify(string releasePublicKey, string manifestText, string signature,
        string installedVersion, string installerPath, IInstallerSignature signatures, Action<string>? warn = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(releasePublicKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(installedVersion);
        ArgumentException.ThrowIfNullOrWhiteSpace(installerPath);
        ArgumentNullException.ThrowIfNull(signatures);

        var manifest = VerifyManifest(releasePublicKey, manifestText, signature, installedVersion);
        // A null verdict, a missing manifest or a refusal is returned as it is, so no file is
        // looked at without a proved manifest.
        if (manifest?.Manifest is not { } checked_ || manifest.Refused is not null)
        {
            return manifest;
        }

        var file = VerifyFile(checked_, installerPath, signatures, warn);
        // A file refusal still carries the proved manifest, so callers can record its version.
        return file is null ? manifest : InstallerVerdict.No(file, checked_);
    }

    /// <summary>
    /// Accepts a manifest signed under the release key this register trusts.
    /// </summary>
    /// <remarks>
    /// A manifest is what can be refused before anything about a file is known: one that is not
    /// a release build, or one no newer than the installed version.
    /// </remarks>
    /// <returns>The carried manifest, or a message saying why not.</returns>
    public static InstallerVerdict VerifyManifest(string releasePublicKey, string manifestText,
        string signature, string installedVersion)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(releasePublicKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(installedVersion);

        // A null manifest text is refused as unsigned instead of being passed on for verification.
        var manifest = manifestText is not null
            ? ReleaseManifest.Verify(releasePublicKey, manifestText, signature)
            : null;
        if (manifest is null)
        {
            return InstallerVerdict.No("its manifest is not signed by Larkspur's release key");
        }

        if (!manifest.ReleaseBuild)
        {
            return InstallerVerdict.No(NotAReleaseBuild, manifest);
        }

        // A strictly newer version is required; the same version as the one installed is refused.
        return ReleaseVersion.Compare(manifest.Version, installedVersion) > 0
            ? new InstallerVerdict(manifest, null)
            : InstallerVerdict.No($"it is version {manifest.Version}, not newer than the {installedVersion} installed",
                manifest);
    }

    /// <summary>
    /// Accepts an installer file against the manifest its signature already proved.
    /// </summary>
    /// <returns>Why not; <see langword="null"/> on a pass.</returns>
    public static string? VerifyFile(ReleaseManifest manifest, string installerPath,
        IInstallerSignature signatures, Action<string>? warn = null)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentException.ThrowIfNullOrWhiteSpace(installerPath);
        ArgumentNullException.ThrowIfNull(signatures);

        // Ordinal comparison: the name must match the manifest's case exactly, even on Windows.
        if (!string.Equals(Path.GetFileName(installerPath), manifest.File, StringComparison.Ordinal))
        {
            return
                $"the file is named {Path.GetFileName(installerPath)}, not the {manifest.File} its manifest names";
        }

        try
        {
            using var stream = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The size is compared first, so a file of the wrong length is refused without being
            // hashed.
            if (stream.Length != manifest.Size || !string.Equals(
                Convert.ToHexStringLower(SHA256.HashData(stream)), manifest.Sha256, StringComparison.Ordinal))
            {
                return "the file is not the one its signed manifest names (its size or SHA-256 differs)";
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return "the file could not be read";
        }

        var check = signatures.Check(installerPath);
        if (!check.Valid)
        {
            return "Windows does not accept its code signature (" + check.Said + ")";
        }

        // The signer must match the publisher letter for letter; a signature that is valid but
        // names another signer, or none, is refused.
        if (!string.Equals(check.Signer, Publisher, StringComparison.Ordinal))
        {
            return "it is signed by " + (check.Signer ?? "nobody named") + ", not by " + Publisher;
        }

        // A warning is passed on, and does not refuse the file.
        if (check.Warning is not null && warn is not null)
        {
            warn(check.Warning);
        }

        return null;
    }
}
