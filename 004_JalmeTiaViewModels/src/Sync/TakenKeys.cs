using JalmeTia.Core;

namespace JalmeTia.ViewModels.Sync;

/// <summary>
/// Which of the register's keys another program on this computer holds: asked of the machine
/// through its hot-key check, kept until asked again. The status bar and the Station section read
/// their lines from here.
/// </summary>
public sealed class TakenKeys(IHotKeyCheck check, Func<Action, Task> background)
{
    private readonly Lock _gate = new();
    private TakenKeysResult? _last;

    /// <summary>The last answer; null until the keys have been checked once.</summary>
    public TakenKeysResult? Last
    {
        get { using (_gate.EnterScope()) return _last; }
    }

    /// <summary>Fires when a check has given its answer.</summary>
    public event EventHandler? Changed;

    /// <summary>Asks again now, on this thread.</summary>
    public TakenKeysResult CheckNow()
    {
        var result = check.Check(RegisterKeys.Probed);
        using (_gate.EnterScope()) _last = result;
        Changed?.Invoke(this, EventArgs.Empty);
        return result;
    }

    /// <summary>Asks again off the screen's thread.</summary>
    public Task CheckAsync() => background(() => CheckNow());

    /// <summary>The status bar's line: the taken keys, or empty while none is taken or the check has not run.</summary>
    public string StatusBarText => Last is { Checked: true, Taken.Count: > 0 } last
        ? $"Taken by another program: {string.Join(", ", last.Taken.Select(OnScreen))} - those keys may not reach the register."
        : string.Empty;

    /// <summary>The Keys rows of the status report.</summary>
    public IReadOnlyList<StatusLine> Lines() => Last switch
    {
        null => [new StatusLine("Keys: not checked yet.", false, StatusKind.Keys, "not checked yet")],
        { Checked: false } notChecked => [new StatusLine("Keys: not checked - " + notChecked.Detail, false, StatusKind.Keys, "not checked")],
        { Taken.Count: 0 } => [new StatusLine("Keys: no other program holds the register's keys.", false, StatusKind.Keys, "none taken")],
        var taken => [.. taken.Taken.Select(k => new StatusLine(
            $"{OnScreen(k)} is held by another program on this computer, so pressing it may not reach the register.",
            true, StatusKind.Keys, OnScreen(k) + " taken"))],
    };

    /// <summary>A gesture as a person reads it ("Ctrl-PgUp").</summary>
    private static string OnScreen(string gesture) => HotKey.Parse(gesture)?.OnScreen ?? gesture;
}
