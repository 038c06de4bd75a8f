namespace JalmeTia.Data.Update;

/// The two launches the update desk needs: the helper that checks for
/// and installs the next build while the program is away, and the
/// program itself after such a restart.
public interface IUpdateLauncher
{
    /// Starts a detached copy of the program that waits for the
    /// program named by `processId` to close, then launches `program`
    /// again.
    IStartedWaiter RestartWhenDone(string requestId, int processId, string program, string note);

    /// Starts the helper itself, alone.
    void StartHelper();
}
