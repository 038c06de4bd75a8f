namespace JalmeTia.Core.Checks;

/// <summary>Where the check sits on the printed page.</summary>
public enum CheckPosition
{
    /// <summary>
    /// A printed page has three places for a check, from the top of the sheet down.
    /// </summary>
    Top,
    Middle,
    Bottom
}

/// <summary>
/// A check number moves from Unused to Issued, and may then become Voided.
/// </summary>
public enum CheckState
{
    /// <summary>Never printed.</summary>
    Unused,

    /// <summary>The cheque a dealer was given.</summary>
    Issued,

    /// <summary>
    /// Voided, so the number can never be paid.
    /// </summary>
    Voided
}

/// <summary>What a reprint does with the check number.</summary>
public enum ReprintNumbers
{
    /// <summary>Same number, nothing voided.</summary>
    Same,

    /// <summary>The old is voided and the cheque is reissued under the next number.</summary>
    VoidAndRenumber
}
