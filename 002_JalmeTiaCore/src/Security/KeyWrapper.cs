using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace JalmeTia.Core.Security;
/// <summary>
/// Each label binds a wrapped key to its purpose, so bytes wrapped under one purpose are not
/// unwrapped as another.
/// </summary>
public static class KeyPurposes
{
    /// <remarks>
    ///   Each label is fixed: changing one would strand every key already wrapped under it.
    /// </remarks>
    public static byte[] Label(KeyPurpose purpose) => purpose switch
    {
        KeyPurpose.CompanyDataKey => Encoding.UTF8.GetBytes("LordaRexPos company data key v2"),
        KeyPurpose.RegisterSigningKey => Encoding.UTF8.GetBytes("LordaRexPos register signing key v1"),
        _ => throw new ArgumentOutOfRangeException(nameof(purpose), purpose, "Not a key purpose."),
    };
}
/// <summary>
///   Wraps a key for one purpose so it can be kept on disk, and unwraps it again.
/// </summary>
public interface IKeyWrapper
{
    /// <summary>Shown in the UI so the operator knows which identity the wrap belongs to.</summary>
    string Description { get; }
    /// <summary>
    /// Takes a span so the caller keeps ownership of the key bytes and can clear them afterwards.
    /// </summary>
    string Wrap(KeyPurpose purpose, ReadOnlySpan<byte> key);
    /// <remarks>
    ///   The purpose is part of every wrap, so bytes protected as one key can never be handed back
    ///   as another. Secret material is a <c>byte[]</c> rather than a string: a string cannot be
    ///   zeroed and stays in the heap until the collector finds it.
    /// </remarks>
    byte[] Unwrap(KeyPurpose purpose, string wrapped);
    /// <summary>The computer the wrap belongs to, when the wrapper knows it.</summary>
    string? Computer => null;
}
/// <summary>Nothing is saved to disk — for headless runs and automated sanity checks.</summary>
public sealed class InMemoryCompanyDataKeyStore : ICompanyDataKeyStore
{
    /// <summary>
    /// Held only for the life of the process, so a restart loses both the current key and the
    /// retired one.
    /// </summary>
    private string? _wrapped;
    private string? _retired;
    public string? Load() => _wrapped;
    public void Save(string wrapped) => _wrapped = wrapped;
    public string? LoadRetired() => _retired;
    public void SaveRetired(string wrapped) => _retired = wrapped;
}
/// <summary>
///   A register with no way to keep a secret says so, rather than keeping its secrets in a plain
///   file. It reads none back.
/// </summary>
public sealed class NoSecretProtector : ISecretProtector
{
    /// <summary>
    /// The constructor is private, so Instance is the only one there is.
    /// </summary>
    private NoSecretProtector() { }
    public static NoSecretProtector Instance { get; } = new();
    /// <summary>
    /// It fails loudly instead of writing the secret anywhere.
    /// </summary>
    public string Protect(string plaintext) =>
        throw new InvalidOperationException("This register has no way to keep a secret.");
    /// <summary>
    /// It returns null rather than throwing, so a stored value reads as missing and the caller
    /// decides what to do.
    /// </summary>
    public string? Unprotect(string stored) => null;
}
