namespace JalmeTia.Core.Security;

/// <summary>What was decided about a register asking to be trusted.</summary>
public enum TrustVerdict
{
    /// <summary>
    /// Every verdict but Accepted keeps the register from being trusted.
    /// </summary>
    Accepted,
    UnknownRegister,
    KeyNotAdmitted,
    Revoked,
    BadSignature,
    Unapproved
}

/// <summary>Who said a register was removed.</summary>
public enum RemovalSource
{
    /// <summary>
    /// OwnList and OwnKey mean the register found its own removal.
    /// </summary>
    OtherRegister,
    Site,
    OwnList,
    OwnKey
}

/// <summary>How looking up a pairing code ended.</summary>
public enum PairingOutcome
{
    /// <summary>
    /// NoneAnswered means no one replied at all, which is not the same as Wrong.
    /// </summary>
    Found,
    Wrong,
    NoneAnswered,
    /// <summary>
    /// NotACode means the text entered is not shaped like a code.
    /// </summary>
    NotACode,
    Closed
}
