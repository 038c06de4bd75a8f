namespace JalmeTia.Core.Security;

/// <summary>What the seat has for the cash register key right now.</summary>
public enum RegisterKeyState
{
    /// <summary>Nothing stored — a brand-new seat, or one cleaned before the program first signed in here.</summary>
    None,

    /// <summary>Present and readable.</summary>
    Ready,

    /// <summary>Present but cannot be read here.</summary>
    Unreadable,

    /// <summary>The key store could not be opened.</summary>
    CouldNotOpen
}

/// <summary>What the seat has for the company's data key right now.</summary>
public enum CompanyKeyState
{
    /// <summary>
    /// Each value means the same as in RegisterKeyState, here for the company data key.
    /// </summary>
    None,
    Ready,
    Unreadable,
    CouldNotOpen
}

/// <summary>What a key is for.</summary>
public enum KeyPurpose
{
    /// <summary>
    /// A company data key protects the shop's data; a register signing key proves which register
    /// acted.
    /// </summary>
    CompanyDataKey,
    RegisterSigningKey
}

/// <summary>Where the wrapped company data key, and the one it replaced, are kept.</summary>
public interface ICompanyDataKeyStore
{
    /// <summary>
    /// Load returns the current wrapped key, and LoadRetired the one it replaced, so data sealed
    /// under the old key can still be opened.
    /// </summary>
    string Load();

    void Save(string wrapped);

    string LoadRetired();

    void SaveRetired(string wrapped);
}
