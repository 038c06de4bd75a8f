using System.Reflection;

namespace JalmeTia.Core;

/// <summary>
/// The program's own version: the number and the build recorded inside it, so every copy
/// says exactly which one it is.
/// </summary>
/// <remarks><c>InformationalVersion</c> holds the number and the build, as in
/// <c>1.4.0+a1b2c3d4</c>. <see cref="NotRecorded"/> is the build of a copy that records
/// none.</remarks>
public sealed record ProgramVersion(string Number, string Build)
{
    /// <summary>What a copy that records no build says in its place.</summary>
    public const string NotRecorded = "not recorded";

    /// <summary>The one the running program carries.</summary>
    public static ProgramVersion Current { get; } = Of(typeof(ProgramVersion).Assembly);

    /// <summary>Read from an assembly: its informational version, or else its own version.</summary>
    public static ProgramVersion Of(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        return Parse(assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString(3));
    }

    /// <summary>One place the version text becomes its two halves, so the copy that
    /// carries the build number and the one that does not are handled the same way.</summary>
    public static ProgramVersion Parse(string? informational)
    {
        // The build is everything after the first `+`; a text with no `+`, or nothing after
        // it, records no build.
        if (string.IsNullOrWhiteSpace(informational))
        {
            return new ProgramVersion("unknown", NotRecorded);
        }

        var separator = informational.IndexOf('+', StringComparison.Ordinal);
        // A trailing plus records no build, so "1.4.0+" becomes "1.4.0" with "not recorded".
        return separator < 0 || separator == informational.Length - 1
            ? new ProgramVersion(informational.TrimEnd('+'), NotRecorded)
            : new ProgramVersion(informational[..separator], informational[(separator + 1)..]);
    }

    /// <summary>Whether a heard version is at least a named one. A version this build cannot
    /// read is not at least the named one: an unreadable report answers no, never yes.</summary>
    public static bool AtLeast(string? heard, Version? least)
    {
        // Compared as versions, never as text: "1.10.0" is after "1.9.0".
        ArgumentNullException.ThrowIfNull(least);
        if (string.IsNullOrWhiteSpace(heard))
        {
            return false;
        }

        // The build after the plus is dropped before comparing, so "1.4.0+abc" is read as 1.4.0.
        var release = ProgramVersion.Parse(heard).Number;
        var hyphen = release.IndexOf('-', StringComparison.Ordinal);
        if (hyphen >= 0)
        {
            release = release[..hyphen]; // A prerelease is read as the release it precedes.
        }

        // A version with no third part leaves Build at -1 and is refused, so "1.4" is never read
        // as at least anything.
        return Version.TryParse(release, out var at) && at.Build >= 0 && at >= least;
    }

    /// <summary>The release reading of a version text: major.minor.patch numerically, a prerelease
    /// ignored - the same reading <see cref="AtLeast"/> and <see cref="CompareReleases"/> use -
    /// <c>null</c> when the text carries no release.</summary>
    public static Version? Release(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        var number = ProgramVersion.Parse(version).Number;
        var hyphen = number.IndexOf('-', StringComparison.Ordinal);
        if (hyphen >= 0)
        {
            number = number[..hyphen];
        }

        // Release uses the same rule, so two-part texts give null, and CompareReleases then gives
        // null too.
        return Version.TryParse(number, out var value) && value.Build >= 0 ? value : null;
    }

    /// <summary>Compares two version texts by their release pieces, numerically (major,
    /// minor, patch - "1.10.0" is after "1.9.0", which text order is not): null when either
    /// text carries no release.</summary>
    public static int? CompareReleases(string? theirs, string? ours)
    {
        var their = ProgramVersion.Release(theirs);
        var our = ProgramVersion.Release(ours);
        // Version.CompareTo on the parsed parts is what puts 1.10.0 after 1.9.0.
        return their is null || our is null ? null : their.CompareTo(our);
    }

    /// <summary>The one text every screen shows: the version number, and the build beside it
    /// when this copy records one.</summary>
    public string Text => Build == NotRecorded ? Number : $"{Number} (build {Build})";

    /// <summary>
    /// ToString writes the plus form back out, so Parse can read it into the same number and build.
    /// </summary>
    public override string ToString() => Build == NotRecorded ? Number : $"{Number}+{Build}";
}
