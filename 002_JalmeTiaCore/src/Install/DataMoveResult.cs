namespace JalmeTia.Core.Install;

/// <summary>Everything the shopkeeper needs to be told about what the move did.</summary>
public sealed record DataMoveResult(DataMoveOutcome Outcome, string Live, string Said)
{
    /// <summary>Done and verified, or already done on a previous attempt.</summary>
    public bool AtTarget => Outcome is DataMoveOutcome.Moved
        or DataMoveOutcome.FinishedEarlierMove
        or DataMoveOutcome.AlreadyThere
        or DataMoveOutcome.Fresh
        or DataMoveOutcome.MovedOldLeft;
}
