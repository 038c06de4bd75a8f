namespace JalmeTia.Core;

/// <summary>
/// The arguments the program starts again with once it closes: back to the register it
/// came from, into sample mode, or over again - none when an update took over.
/// </summary>
public sealed class NextStart
{
    private IReadOnlyList<string>? _backToRegister;
    /// <summary>
    /// Sample mode keeps the register's arguments as well, so it can still hand them back on the
    /// next start.
    /// </summary>
    private (IReadOnlyList<string> RegisterArgs, bool Training)? _sample;
    private IReadOnlyList<string>? _startOver;

    public void CameFromRegister(IReadOnlyList<string> registerArgs) => _backToRegister = registerArgs;

    public void SampleMode(IReadOnlyList<string> registerArgs, bool training)
    {
        ArgumentNullException.ThrowIfNull(registerArgs);
        _sample = (registerArgs, training);
    }

    public bool Training => _sample?.Training ?? false;

    public void StartOver(bool startsAgain, IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        if (startsAgain)
        {
            // Without this flag the earlier start-over arguments are kept, not cleared.
            _startOver = args;
        }
    }

    /// <summary>
    /// The order of precedence is a taken-over update first, then sample mode, then the register,
    /// then starting over.
    /// </summary>
    public IReadOnlyList<string>? Arguments(bool updateHandedOver)
    {
        if (updateHandedOver)
        {
            return null;
        }

        if (_sample is { } sample)
        {
            // The register's arguments go after the back-to-register switch, so the next start can
            // split them off as handed over.
            return
            [
                "--demo",
                .. (sample.Training ? new[] { ProgramSwitches.Training } : Array.Empty<string>()),
                ProgramSwitches.BackToRegister,
                .. sample.RegisterArgs,
            ];
        }

        // A return to the register wins over a plain start over, and null means there is nothing
        // to start.
        return _backToRegister ?? _startOver;
    }
}
