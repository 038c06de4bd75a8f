namespace JalmeTia.Data.Sqlite;

/// <summary>
/// The register this one lets back into its data: the public key that proved itself, and the
/// register number that key's register gave.
/// </summary>
public sealed record TrustedRoot(string PublicKey, int Station);
