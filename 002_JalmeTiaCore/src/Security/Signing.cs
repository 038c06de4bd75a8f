using System.Security.Cryptography.X509Certificates;

namespace JalmeTia.Core.Security;

/// <summary>Signs on this register's behalf.</summary>
public interface IRegisterSigner
{
    /// <summary>
    /// The register identity this signer signs for.
    /// </summary>
    RegisterIdentity Identity { get; }

    /// <summary>
    /// The purpose string is passed in with each signature.
    /// </summary>
    string Sign(string purpose, ReadOnlySpan<byte> message);

    /// <summary>
    /// Renew replaces the identity and gives back the new one.
    /// </summary>
    RegisterIdentity Renew(string why);

    /// <summary>
    /// The certificate is built for the moment given as now.
    /// </summary>
    X509Certificate2 Certificate(DateTimeOffset now);
}

/// <summary>The key a register is activated with.</summary>
public interface IActivationKey : IRegisterSigner
{
    /// <summary>
    /// Marks the activation key as taken.
    /// </summary>
    void Taken();

    /// <summary>
    /// Lets the key go and gives back the resulting identity.
    /// </summary>
    RegisterIdentity LetGo(string why);
}

/// <summary>Proves a change to a register's record.</summary>
public interface IRegisterChangeSigner
{
    /// <summary>
    /// The predecessor links the proof to the change that came before it, so changes form a chain.
    /// </summary>
    RegisterChangeProof Prove(RegisterRecord record, string predecessor);
}

/// <summary>Proves a change to a user.</summary>
public interface IUserChangeSigner
{
    /// <summary>
    /// madeOn is optional and may be left null.
    /// </summary>
    UserChangeProof Prove(RegisterUser user, string predecessor, IReadOnlyList<string> madeOn = null);
}
