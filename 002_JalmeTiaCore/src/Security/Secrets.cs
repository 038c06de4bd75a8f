namespace JalmeTia.Core.Security;

/// <summary>Where the sign-in credentials are kept.</summary>
public interface ICredentialStore
{
    /// <summary>
    /// Save writes the whole credential state in one piece.
    /// </summary>
    CredentialState Load();

    void Save(CredentialState state);
}

/// <summary>Seals a secret before it is stored, and opens it again.</summary>
public interface ISecretProtector
{
    /// <summary>
    /// Unprotect reverses Protect on the same seat.
    /// </summary>
    string Protect(string plaintext);

    string Unprotect(string stored);
}

/// <summary>
/// Records security events.
/// </summary>
public interface ISecurityLog
{
    void Record(SecurityEvent securityEvent);
}
