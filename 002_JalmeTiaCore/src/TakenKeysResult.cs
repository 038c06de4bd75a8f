namespace JalmeTia.Core;

/// <summary>Result of checking which gestures are taken.</summary>
/// <param name="Checked">False when the check could not be done; <paramref name="Detail"/> says why.</param>
/// <param name="Taken">The gestures found taken. Empty when none were, or when not Checked.</param>
/// <param name="Detail">Why the check could not be done, shown as-is.</param>
public sealed record TakenKeysResult(bool Checked, System.Collections.Generic.IReadOnlyList<string> Taken, string Detail = "")
{
    /// <summary>Checking could not be done; <paramref name="why"/> is shown as-is.</summary>
    public static TakenKeysResult NotChecked(string why) => new(false, [], why);

    /// <summary>Checked, and none of the checked gestures was taken.</summary>
    public static TakenKeysResult NoneTaken { get; } = new(true, []);
}
