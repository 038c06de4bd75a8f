using System.Security.Cryptography;
using System.Text;
using JalmeTia.Core.Security;
using JalmeTia.Core.Sync;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// A stand-in trust layer for restore flags, for tests of the screen's giving-effect that cannot wait on the real layer.
/// Signing is prefixing the issuing register's number to a digest of what the flag says, and accepting a flag is re-deriving that digest: a flag tampered with after signing is refused, and one not from an admin this register knows is refused too.
/// </summary>
public sealed class FakeRestoreFlagTrust : IRestoreFlagSigner, IRestoreFlagVerifier
{
    /// <summary>Describes why a register is not on the list of registers this one trusts — null when it is.</summary>
    readonly Func<int, string?> _issuerRefusal;

    /// <summary>A trusted list of the registers a test knows — any register when the list is empty.</summary>
    public FakeRestoreFlagTrust(params int[] admitted)
        : this(register => admitted.Length == 0 || admitted.Contains(register) ? null
            : $"Register {register} is not on this register's list of registers.")
    {
    }

    /// <summary>A caller-supplied trust list, for tests that must show which register was refused.</summary>
    public FakeRestoreFlagTrust(Func<int, string?> issuerRefusal)
    {
        ArgumentNullException.ThrowIfNull(issuerRefusal);
        _issuerRefusal = issuerRefusal;
    }

    /// <summary>
    /// Signing checks nothing about the admin; only Refusal checks whether the admin is active.
    /// </summary>
    public SignedRestoreFlag Sign(RestoreFlag flag, Operator admin)
    {
        ArgumentNullException.ThrowIfNull(flag);
        ArgumentNullException.ThrowIfNull(admin);
        var digest = Digest(flag);
        // The 'signature' is the issuer plus the digest — enough to read "signed by this register, over exactly this" — and the 'approval' is the admin's id (standing in for their signing key) with the same digest in it.
        return new SignedRestoreFlag(flag, $"fake-register-signature:{flag.IssuedBy}:{digest}", $"fake-admin-approval:{admin.Id}:{digest}");
    }
    public string? Refusal(SignedRestoreFlag flag, Func<string, bool> activeAdmin)
    {
        ArgumentNullException.ThrowIfNull(flag);
        ArgumentNullException.ThrowIfNull(activeAdmin);
        var result = flag.Flag;
        var digest = Digest(result);
        // The checks run in a fixed order: issuer, then signature, then active admin, then
        // approval. Only the first failing reason is returned.
        if (_issuerRefusal(result.IssuedBy) is { } notTrusted)
        {
            return notTrusted;
        }
        // The digest is taken again from the flag's current content, so any field in SignedContent
        // changed after signing breaks this equality.
        if (flag.RegisterSignature != $"fake-register-signature:{result.IssuedBy}:{digest}")
        {
            return $"The flag does not carry Register {result.IssuedBy}'s signature over what it says: it was altered, or not made there.";
        }
        if (!activeAdmin(result.AdminId))
        {
            return result.AdminName + " is not an active admin on this register.";
        }
        // Null means the flag is accepted.
        return flag.AdminApproval != $"fake-admin-approval:{result.AdminId}:{digest}"
            ? "The flag does not carry " + result.AdminName + "'s approval: no admin PIN was typed for it."
            : null;
    }
    /// <summary>
    /// A lowercase hex SHA-256 of the UTF-8 content, 64 characters, matching the form written by
    /// Sign.
    /// </summary>
    static string Digest(RestoreFlag flag) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(flag.SignedContent())));
}
