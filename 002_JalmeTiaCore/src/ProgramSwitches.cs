namespace JalmeTia.Core;

/// <summary>
/// Which switches a release build accepts, and the developer environment variables it
/// ignores - shared by the program and the launcher. The arguments after
/// `--back-to-register` are handed over to the program started next.
/// </summary>
public static class ProgramSwitches
{
    /// <summary>The switch after which the arguments are handed over.</summary>
    public const string BackToRegister = "--back-to-register";

    /// <summary>Training, in sample mode.</summary>
    public const string Training = "--training";

    /// <summary>Why these arguments may not reach the program, or null - a release build
    /// refuses every switch that is not kept here.</summary>
    public static string? Refusal(IReadOnlyList<string> args, bool developerBuild, ProgramVersion? version = null)
    {
        ArgumentNullException.ThrowIfNull(args);
        if (developerBuild)
        {
            return null;
        }

        // Printer-test options are allowed only when the test switch is the very first argument.
        var printTest = args.Count > 0 && args[0] == "--print-test";
        // Only arguments that start with two dashes are checked; values between them pass as they
        // are.
        foreach (var flag in args.Where(a => a.StartsWith("--", StringComparison.Ordinal)))
        {
            if (Kept.Contains(flag))
            {
                continue;
            }

            // The printer test's own options are not foreign switches after --print-test.
            if (printTest && PrintTestOptions.Contains(flag))
            {
                continue;
            }

            // The first refused switch is the one reported, and the ones after it are not checked.
            return DevelopmentOnly(flag, version);
        }

        return null;
    }

    /// <summary>The program's own arguments and those handed over: everything after the
    /// first <c>--back-to-register</c> is handed over, or nothing when there is none.</summary>
    public static (string[] OwnArguments, string[]? HandedOver) Split(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        // Only the first occurrence splits; any later back-to-register switch is handed over as an
        // ordinary argument.
        var index = args.ToList().IndexOf(BackToRegister);
        return index < 0
            ? (args.ToArray(), null)
            : (args.Take(index).ToArray(), args.Skip(index + 1).ToArray());
    }

    /// <summary>Never: no build forces the developer options.</summary>
    public static bool DeveloperOptionsForced(IReadOnlyList<string> args, bool developerBuild)
    {
        ArgumentNullException.ThrowIfNull(args);
        // The parameters are still checked so callers behave the same, but the answer is always
        // false.
        return false;
    }

    public static string DevelopmentOnly(string name, ProgramVersion? version = null) =>
        $"{name} is for development builds; this is GT-Mall-Manager {(version ?? ProgramVersion.Current).Number}.";

    /// <summary>The value of a developer environment variable - none, on every build; a
    /// name that is not one of them is a mistake.</summary>
    public static string? Variable(string name, Func<string, string?> read, bool developerBuild)
    {
        ArgumentNullException.ThrowIfNull(read);
        // An unknown name throws even though every known name reads as null, so a misspelt name is
        // caught.
        if (!DeveloperVariables.Contains(name))
        {
            throw new ArgumentException($"{name} is not a developer variable.", nameof(name));
        }

        // Every build returns null here, whatever the environment holds.
        return null;
    }

    /// <summary>On a development build, a line for every renamed setting this computer still
    /// sets by its old name: it is read and works for now, but the new name is the one that
    /// lasts.</summary>
    public static IReadOnlyList<string> RenamedLines(Func<string, string?> read, bool developerBuild)
    {
        ArgumentNullException.ThrowIfNull(read);
        if (!developerBuild)
        {
            return Array.Empty<string>();
        }

        // The warning notes that the new name wins when both are set, matching the order in
        // EnvironmentVariables.Read.
        return
        [
            .. EnvironmentVariables.Renamed
                .Where(r => !string.IsNullOrWhiteSpace(read(r.Key)))
                .Select(r => $"{r.Key} is the old name of {r.Value}: it is still read in this version{(string.IsNullOrWhiteSpace(read(r.Value)) ? string.Empty : " (but " + r.Value + " is set too, and wins)")}, and not in the next - rename it."),
        ];
    }

    /// <summary>Every developer environment variable this build ignores but the computer still
    /// sets: a script that sets one means to use it. An empty list is the silence every
    /// ordinary launch wants.</summary>
    public static IReadOnlyList<string> Ignored(Func<string, string?> read, bool developerBuild)
    {
        ArgumentNullException.ThrowIfNull(read);
        // A release build reads none of them, so every one still set is announced.
        return developerBuild
            ? Array.Empty<string>()
            : DeveloperVariables.Where(name => !string.IsNullOrWhiteSpace(read(name))).ToList();
    }

    public static string IgnoredLine(string name) =>
        $"{name} is set on this computer and ignored: this is a release build of GT-Mall-Manager, which reads it only in development.";

    /// <summary>The switches a release build accepts.</summary>
    public static IReadOnlyList<string> Kept { get; } =
    [
        "--demo", Training, BackToRegister, "--reset-admin-pin",
        "--data-check",
        "--print-test",
        "--clock-check",
        "--secret-selftest",
        "--tpm-selftest",
        "--message-file",
    ];

    /// <summary>The printer test's own options, accepted only after <c>--print-test</c>.</summary>
    public static IReadOnlyList<string> PrintTestOptions { get; } =
    [
        "--out", "--result", "--raw", "--via-office", "--paper", "--receipt", "--audit", "--test-page", "--kick",
    ];

    /// <summary>The environment variables only a development build reads, old names included.</summary>
    public static IReadOnlyList<string> DeveloperVariables { get; } =
        ["GTMM_SITE_URL", "GTMM_TRANSFER_SITE_URL", "GTMM_DATA", "GTMM_LICENCE_PUBLIC_KEY", "GTMM_RELEASE_TEST_KEY", .. EnvironmentVariables.Renamed.Keys];
}
