namespace JalmeTia.Core.Update;

/// <summary>The process-level wire a <c>JalmeTia.Updater</c> launch travels over.</summary>
/// <remarks>
/// The switches are what the updater binary parses too: the two sides agreeing by sharing the
/// word beats two literals that only look alike.
/// </remarks>
/// <param name="Verb">What the helper is asked to do.</param>
/// <param name="ReleaseKey">The public key the signed manifest is checked against — the embedded release key.</param>
/// <param name="Problem">Set when the arguments do not parse — the helper answers it and exits.</param>
public sealed record UpdaterCommand(UpdaterVerb Verb, string ReleaseKey, string? Problem)
{
    /// <summary>The shape named on a bad command line.</summary>
    public const string Usage = "usage: JalmeTia.Updater --apply | --install-task | --settle-data | " +
                                "--register-keys (Debug builds also: --apply --release-key <p256:v1:...>)";

    /// <summary>The switch that settles the data.</summary>
    public const string SettleDataSwitch = "--settle-data";

    /// <summary>The switch that registers the keys.</summary>
    public const string RegisterKeysSwitch = "--register-keys";

    /// <summary>Parses the helper's arguments — exactly one lifecycle word.</summary>
    public static UpdaterCommand Parse(IReadOnlyList<string> args, bool developerBuild)
    {
        // Only null is refused here; an empty list falls through to the usage answer.
        ArgumentNullException.ThrowIfNull(args);

        // The same embedded key that UpdatePolicy falls back to; every command carries it, even a
        // refused one.
        var key = "p256:v1:MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEla2a5tfclZ9URSPOkgpl6iMOtjALclzGJwo/TXXQyv0kjn+lfuQ5ZtQiM5UChTQqezQ3b+HmX1cnsAEon47IEg==";
        // Each verb must be the only argument, so an extra word falls through to the usage answer.
        return args switch
        {
            ["--apply"] => new UpdaterCommand(UpdaterVerb.Apply, key, null),
            ["--install-task"] => new UpdaterCommand(UpdaterVerb.InstallTask, key, null),
            [SettleDataSwitch] => new UpdaterCommand(UpdaterVerb.SettleData, key, null),
            [RegisterKeysSwitch] => new UpdaterCommand(UpdaterVerb.RegisterKeys, key, null),
            ["--apply", "--release-key", var testKey] when developerBuild =>
                new UpdaterCommand(UpdaterVerb.Apply, testKey, null),
            // A release build never takes the verification key from the command line.
            ["--apply", "--release-key", _] when !developerBuild =>
                new UpdaterCommand(UpdaterVerb.Unknown, key,
                    ProgramSwitches.DevelopmentOnly("--release-key")),
            _ => new UpdaterCommand(UpdaterVerb.Unknown, key, Usage)
        };
    }
}
