namespace JalmeTia.Core;

/// <summary>
/// A hotkey check that answers from a fixed list of gestures instead of asking Windows,
/// and records what it was asked.
/// </summary>
public sealed class FixedHotKeyCheck : IHotKeyCheck
{
    public FixedHotKeyCheck(params string[] taken)
    {
        // The array is kept as given and is not copied, so later changes by the caller show
        // through.
        Taken = taken;
        // Empty until a check is answered, so a test can tell "never asked" from "asked about
        // nothing".
        LastAsked = [];
    }

    /// <summary>Gesture strings to report as taken, e.g. "Ctrl+Shift+L".</summary>
    public System.Collections.Generic.IReadOnlyCollection<string> Taken { get; set; }

    /// <summary>When non-null: the NotChecked detail to give, instead of any Taken.</summary>
    public string? NotChecked { get; set; }

    /// <summary>Calls answered so far — the test's evidence that the check was asked.</summary>
    public int Checks { get; private set; }

    /// <summary>The gestures asked about in the last call, in order.</summary>
    public System.Collections.Generic.IReadOnlyList<HotKey> LastAsked { get; private set; }

    /// <summary>
    /// The asked keys whose gesture is in <see cref="Taken"/>, or the <see cref="NotChecked"/>
    /// detail when one is set.
    /// </summary>
    public TakenKeysResult Check(System.Collections.Generic.IReadOnlyList<HotKey> keys)
    {
        Checks++;
        LastAsked = [.. keys];
        if (NotChecked is not null)
        {
            return TakenKeysResult.NotChecked(NotChecked);
        }

        var taken = keys.Select(k => k.Gesture).Where(Taken.Contains).ToList();
        return taken.Count == 0 ? TakenKeysResult.NoneTaken : new TakenKeysResult(true, taken);
    }
}
