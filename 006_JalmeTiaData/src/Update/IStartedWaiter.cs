namespace JalmeTia.Data.Update;

/// A background wait started by `IUpdateLauncher.RestartWhenDone`,
/// handed to the caller (its own sign-out) so a caller that ends
/// the register first takes the waiter down with it.
public interface IStartedWaiter
{
    /// The waiter will not run (no-op when it has already relaunched
    /// the register, which is how a restart completes).
    void Cancel();

    /// True while the waiter could still relaunch the register.
    bool Waiting { get; }
}
