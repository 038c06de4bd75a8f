namespace JalmeTia.Sync;

/// <summary>
/// The development-only switches a register may be started with, and the check that refuses them.
/// </summary>
public static class SyncArguments
{
    /// <summary>The port to listen on instead of the default one.</summary>
    public const string Port = "--sync-port";
    public const string Address = "--sync-address";
    public const string NoDiscovery = "--no-discovery";
    public const string MatchReleases = "--match-releases";

    /// <summary>Refuses the development-only switches; where none was given, returns empty options.</summary>
    public static SyncOptions Options(IReadOnlyList<string> args, bool developerBuild)
    {
        ArgumentNullException.ThrowIfNull(args);
        // Only exact, whole arguments match. A switch written with an attached value, such as
        // "--sync-port=5", is not caught here.
        var used = args.FirstOrDefault(a => a == Port || a == Address || a == NoDiscovery || a == MatchReleases);
        if (used is not null)
            throw new ArgumentException(Core.ProgramSwitches.DevelopmentOnly(used));
        // When no switch was given, the default options are always returned.
        return new SyncOptions();
    }
}
