/*
 * Checks whether a file carries a trusted Authenticode signature and whether its signer is the
 * expected identity. Check asks Verify for a verdict with revocation checking and hands
 * AuthenticodeRules a deferred offline retry. It reads certificates only after that verdict
 * passes. Facts reduces the signer and its carried certificates to name, organisation, key usages
 * and root fingerprint for SigningIdentity to accept or refuse.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace JalmeTia.Core.Update;

/// <summary>Authenticode through WinVerifyTrust, then the signer's identity from its certificate.</summary>
/// <remarks>
/// One verdict means up to two calls: first with revocation checked along the chain, then an
/// offline retry without it; <c>AuthenticodeRules</c> weighs the two. A trusted signature is
/// then held against the expected signing identity.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class WindowsAuthenticode : IInstallerSignature
{
    /// <summary>
    /// Copied into a local before each call because WinVerifyTrust takes the action by reference.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private static class NativeMethods
    {
        /// <summary>
        /// Field order and widths mirror the native struct under sequential layout; reordering them
        /// shifts every offset WinVerifyTrust reads.
        /// </summary>
        internal struct WintrustFileInfo
        {
            public uint Size;
            public nint FilePath;        // UTF-16 path, allocated per call
            public nint File;            // no handle: the path is opened
            public nint KnownSubject;    // no known subject type
        }

        /// <summary>
        /// Fields left unset stay zero, which the native call reads as null or none.
        /// </summary>
        internal struct WintrustData
        {
            public uint Size;
            public nint PolicyCallbackData;
            public nint SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;     // WTD_CHOICE_FILE = 1: verify the file
            public nint FileInfo;        // -> WintrustFileInfo bound at UnionChoice
            public uint StateAction;     // WTD_STATEACTION_VERIFY = 0
            public nint StateData;       // IntPtr.Zero: open and close per call
            public nint UrlReference;    // reserved
            public uint ProvFlags;
            public uint UiContext;
            public nint SignatureSettings;
        }

        /// <summary>
        /// Loads wintrust.dll only from System32, so a copy beside the program is not picked up.
        /// </summary>
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("wintrust.dll", ExactSpelling = true)]
        internal static extern int WinVerifyTrust(nint window, ref Guid action,
                                                  ref WintrustData data);
    }

    /// <inheritdoc/>
    public SignatureCheck Check(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // The offline retry is a lambda, so the second native call runs only if AuthenticodeRules
        // invokes it.
        var (ok, warning, problem) = AuthenticodeRules.Judge(
            Verify(path, revocation: true),
            () => Verify(path, revocation: false));
        if (!ok)
        {
            // No certificate is read for a refused signature, so such a refusal names no signer.
            return new SignatureCheck(false, null, problem!);
        }

        try
        {
            var carried = new X509Certificate2Collection();
            // Loads the certificates embedded in the signature; they go into the chain's extra
            // store in Facts, so intermediates need no download.
            carried.Import(path);                      // the certificates the signature carries
            using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            var facts = Facts(signer, carried);
            var shown = signer.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            // Null means the signer matches; only an accepted check carries the warning from the
            // judged verdicts.
            var refusal = SigningIdentity.Problem(facts);
            return refusal is null
                ? new SignatureCheck(true, shown, problem!) { Warning = warning }
                : new SignatureCheck(false, shown, refusal);
        }
        catch (System.Security.Cryptography.CryptographicException exception)
        {
            // A signature WinVerifyTrust accepted but whose certificates cannot be parsed is still
            // refused.
            return new SignatureCheck(false, null, $"its signer could not be read: {exception.Message}");
        }
    }

    private static SignerFacts Facts(X509Certificate2 signer, X509Certificate2Collection carried)
    {
        // Flattens every enhanced key usage extension into OID strings; an OID without a value
        // becomes empty text rather than being dropped.
        var usages = signer.Extensions.OfType<X509EnhancedKeyUsageExtension>()
                           .SelectMany(extension => extension.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>())
                           .Select(oid => oid.Value ?? string.Empty)
                           .ToList();
        var organisation = signer.SubjectName.EnumerateRelativeDistinguishedNames(reversed: true)
                                 .FirstOrDefault(relative =>
                                     relative.GetSingleElementType().Value == "2.5.4.10")
                                 ?.GetSingleElementValue();
        // This chain only locates the root: revocation, downloads and time validity are switched
        // off so the result rests on the certificates at hand, not the network or the date.
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.DisableCertificateDownloads = true;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid
                                            | X509VerificationFlags.IgnoreCtlNotTimeValid;
        chain.ChainPolicy.ExtraStore.AddRange(carried);
        chain.Build(signer);
        // The last element is the top of whatever chain was built, even if Build returned false.
        var root = chain.ChainElements.Count > 0 ? chain.ChainElements[^1].Certificate : null;
        // Only a self-signed top, subject and issuer equal byte for byte, yields an anchor: its
        // SHA-256 hash as hex. A chain ending at an intermediate gives null.
        var anchor = root is not null && root.SubjectName.RawData.AsSpan()
                         .SequenceEqual(root.IssuerName.RawData)
            ? root.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256)
            : null;
        return new SignerFacts(signer.GetNameInfo(X509NameType.SimpleName, forIssuer: false),
            organisation, usages, anchor);   // the revocation-off chain of the verified signer
    }

    private static int Verify(string path, bool revocation)
    {
        var filePath = Marshal.StringToHGlobalUni(path);
        var infoPtr = nint.Zero;
        try
        {
            var info = new NativeMethods.WintrustFileInfo
            {
                Size = (uint)Marshal.SizeOf<NativeMethods.WintrustFileInfo>(),
                FilePath = filePath
            };
            // WintrustData holds the file info only as a pointer, so the struct is copied into
            // unmanaged memory.
            infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.WintrustFileInfo>());
            Marshal.StructureToPtr(info, infoPtr, fDeleteOld: false);

            var data = new NativeMethods.WintrustData
            {
                Size = (uint)Marshal.SizeOf<NativeMethods.WintrustData>(),
                UiChoice = 2u,                                   // WTD_UI_NONE
                RevocationChecks = revocation ? 1u : 0u,         // WTD_REVOKE_WHOLECHAIN : WTD_REVOKE_NONE
                UnionChoice = 1u,                                // WTD_CHOICE_FILE
                FileInfo = infoPtr,
                StateAction = 0u,                                // WTD_STATEACTION_VERIFY
                ProvFlags = revocation ? 0x00000080u : 0u        // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
            };

            var action = GenericVerifyV2;
            // A window handle of -1 means no interactive user; the raw status is returned, zero
            // meaning trusted.
            return NativeMethods.WinVerifyTrust(new nint(-1), ref action, ref data);
        }
        finally
        {
            // infoPtr is checked because AllocHGlobal can throw before it is set; filePath is
            // always assigned before the try.
            if (infoPtr != nint.Zero) { Marshal.FreeHGlobal(infoPtr); }
            Marshal.FreeHGlobal(filePath);
        }
    }
}
