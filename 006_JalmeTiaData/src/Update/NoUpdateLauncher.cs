namespace JalmeTia.Data.Update;

/// <summary>
/// The launcher where there is no update helper to start: the helper and its installer run on
/// Windows only, so both launches are refused rather than reported as started.
/// </summary>
public sealed class NoUpdateLauncher : IUpdateLauncher
{
    private const string WindowsOnly = "The update helper runs on Windows only, so nothing was started.";

    /// <summary>Refused: there is no helper here to wait for the program and start it again.</summary>
    public IStartedWaiter RestartWhenDone(string requestId, int processId, string program, string note)
        => throw new InvalidOperationException(WindowsOnly);

    /// <summary>Refused: there is no helper here to start.</summary>
    public void StartHelper() => throw new InvalidOperationException(WindowsOnly);
}
