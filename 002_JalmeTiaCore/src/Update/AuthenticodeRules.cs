using System.Globalization;

namespace JalmeTia.Core.Update;

/// <summary>
/// What WinVerifyTrust's answers come to: trusted, trusted with a warning when revocation could
/// only be left unchecked, or refused with the reason in words.
/// </summary>
public static class AuthenticodeRules
{
    private const int TrustENoSignature = unchecked((int)0x800B0100);
    private const int CertEExpired = unchecked((int)0x800B0101);
    private const int CertEUntrustedRoot = unchecked((int)0x800B0109);
    private const int CertERevoked = unchecked((int)0x800B010C);
    private const int CertERevocationFailure = unchecked((int)0x800B010E);
    private const int TrustEExplicitDistrust = unchecked((int)0x800B0111);
    private const int TrustEBadDigest = unchecked((int)0x80096010);
    private const int CryptERevoked = unchecked((int)0x80092010);
    private const int CryptENoRevocationCheck = unchecked((int)0x80092012);
    private const int CryptERevocationOffline = unchecked((int)0x80092013);

    /// <summary>The warning a signature carries when it was trusted without its revocation checked.</summary>
    public const string RevocationUnchecked =
        "whether its signing certificate was revoked could not be checked (no answer from the certificate's issuer), so it was trusted on its signature alone";

    /// <summary>
    /// Weighs the answer with revocation checked; only when that check could not be made is the
    /// offline answer asked for, and a pass there carries <see cref="RevocationUnchecked"/>.
    /// </summary>
    public static (bool Ok, string? Warning, string? Problem) Judge(int withRevocation, Func<int> withoutRevocation)
    {
        ArgumentNullException.ThrowIfNull(withoutRevocation);
        if (withRevocation == 0)
        {
            return (true, null, null);
        }

        if (withRevocation is not (CertERevocationFailure or CryptENoRevocationCheck or CryptERevocationOffline))
        {
            return (false, null, Words(withRevocation));
        }

        var offline = withoutRevocation();
        return offline == 0 ? (true, RevocationUnchecked, null) : (false, null, Words(offline));
    }

    /// <summary>A refusing answer in words.</summary>
    private static string Words(int code) => code switch
    {
        TrustENoSignature => "it is not signed",
        TrustEBadDigest => "it was changed after it was signed",
        CertEExpired => "its signing certificate had expired when it was signed",
        CertEUntrustedRoot => "its signature leads to a root this computer does not trust",
        CertERevoked or CryptERevoked => "its signing certificate has been revoked",
        TrustEExplicitDistrust => "its signing certificate is marked as not to be trusted on this computer",
        CertERevocationFailure or CryptENoRevocationCheck or CryptERevocationOffline =>
            "whether its signing certificate was revoked could not be checked",
        _ => string.Create(CultureInfo.InvariantCulture, $"Windows did not trust its signature (0x{code:X8})"),
    };
}
