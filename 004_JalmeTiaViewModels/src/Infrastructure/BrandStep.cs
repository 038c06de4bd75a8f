namespace JalmeTia.ViewModels.Infrastructure;

/// <summary>
/// One row of a dialog's register steps: a label, and where a cashier is —
/// behind it, on it, or still ahead.
/// </summary>
public sealed record BrandStep(string Label, BrandStepState State)
{
    /// <summary>Whether this is the current step.</summary>
    public bool IsCurrent => State == BrandStepState.Current;

    /// <summary>Whether this step has been done — drawn a check.</summary>
    public bool IsDone => State == BrandStepState.Done;

    /// <summary>What a screen reader reads for the row — the label, with the step's
    /// state.</summary>
    public string Spoken => State switch
    {
        BrandStepState.Done => $"{Label}, done",
        BrandStepState.Current => $"{Label}, this step",
        _ => $"{Label}, to come",
    };
}
