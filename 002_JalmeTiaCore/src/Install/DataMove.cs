namespace JalmeTia.Core.Install;

/// <summary>How moving the shop's data folder ended.</summary>
public enum DataMoveOutcome
{
    /// <summary>
    /// Fresh means there was no old data to move, and AlreadyThere means it was in place already.
    /// </summary>
    Fresh,
    AlreadyThere,
    Moved,
    FinishedEarlierMove,
    MovedOldLeft,
    /// <summary>
    /// Busy means the data was in use and nothing was moved.
    /// </summary>
    Busy,
    /// <summary>
    /// BothPresent means the old and new folders both hold data.
    /// </summary>
    BothPresent,
    Failed
}

/// <summary>How moving a user's own folder ended.</summary>
public enum UserMoveOutcome
{
    /// <summary>
    /// Nothing means there was no user folder to move.
    /// </summary>
    Nothing,
    Moved,
    FinishedEarlierMove,
    Merged,
    Failed
}
