using System.Globalization;
using System.Text.RegularExpressions;
using JalmeTia.Core.Security;

namespace JalmeTia.Core.Site;

/// <summary>The release manifest: the receipt that says a build is the one that was meant to ship.
/// It names what the build is (<see cref="Version"/>), which file carries it
/// (<see cref="File"/>, plain name only), what hashes to what (<see cref="Sha256"/>,
/// <see cref="Size"/>), the oldest build it will update from (<see cref="Minimum"/>), and what
/// changed.</summary>
public sealed record ReleaseManifest(
    string Version, string File, string Sha256, long Size, string Minimum, string Issued,
    string Notes, bool ReleaseBuild = false)
{
    /// <summary>The first line: what this text is, and from here which format it is.</summary>
    public const string Header = "GT-Mall-Manager release v1";

    /// <summary>The line that opens the signed notes of a release build
    /// (<see cref="ReleaseBuild"/>).</summary>
    public const string BuildLine = "build: release";

    /// <summary>
    /// A release label may hold letters, digits, dots and dashes; only the first dash splits the
    /// numbers from the label, so "1.2.3-rc-1" has the label "rc-1".
    /// </summary>
    private static readonly Regex VersionPattern = new(@"^\d+\.\d+\.\d+(-[0-9A-Za-z.-]+)?$", RegexOptions.CultureInvariant);
    /// <summary>One plain file name.</summary>
    private static readonly Regex FilePattern = new(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,119}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Lower-case only, so the hash has one spelling and the signed text has one form.
    /// </summary>
    private static readonly Regex HashPattern = new(@"^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

    /// <summary>Whether <paramref name="version"/> is a version: <c>major.minor.patch</c>, an optional
    /// <c>-label</c>.</summary>
    public static bool IsVersion(string version) => version is not null && VersionPattern.IsMatch(version);

    /// <summary>
    /// The pattern pins the layout and the exact parse below rejects impossible values such as a
    /// 13th month.
    /// </summary>
    private static readonly Regex IssuedPattern = new(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}Z$", RegexOptions.CultureInvariant);

    /// <summary>Why the release cannot be shipped; null when it can. A release whose version is below
    /// its own minimum is refused.</summary>
    public string? Problem()
    {
        // These checks run in the order the reasons are reported, and the first failure is the one
        // returned.
        if (!VersionPattern.IsMatch(Version)) { return "version is major.minor.patch, with an optional -label"; }
        if (!VersionPattern.IsMatch(Minimum)) { return "minimum is a version"; }
        // The pattern already keeps path separators out; the ".." check also refuses names such as
        // "a..b".
        if (!FilePattern.IsMatch(File) || File.Contains("..", StringComparison.Ordinal))
        { return "file is one plain file name"; }
        if (!HashPattern.IsMatch(Sha256)) { return "sha256 is 64 lower-case hex characters"; }
        if (Size <= 0) { return "size is a positive whole number"; }
        if (!IssuedPattern.IsMatch(Issued) || !DateTimeOffset.TryParseExact(Issued, "yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out _))
        { return "issued is RFC 3339 UTC to the second"; }
        // A trailing newline would become an empty last line after the split, and the canonical
        // text could not come back out of parsing unchanged.
        if (Notes.Contains('\r', StringComparison.Ordinal) || Notes.EndsWith('\n'))
        { return "notes use plain newlines and do not end with one"; }
        // Without this check, notes that open with the build line would parse back as a release
        // build, so a plain manifest could read as one.
        if (!ReleaseBuild && Notes.Split('\n')[0] == BuildLine)
        { return $"notes begin with \"{BuildLine}\": that is the release-build line"; }
        // A version equal to its minimum passes; "1.0.0-rc.1" below a minimum of "1.0.0" does not.
        if (ReleaseVersion.Compare(Version, Minimum) < 0) { return "the version is below its own minimum"; }
        return null;
    }

    /// <summary>When the release was issued.</summary>
    public DateTimeOffset IssuedAt => DateTimeOffset.ParseExact(Issued, "yyyy-MM-dd'T'HH:mm:ss'Z'",
        CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);

    /// <summary>The text to sign: the header, one line per field, then the notes as the last line.
    /// The notes of a release build begin with <see cref="BuildLine"/>.</summary>
    public string Canonical()
    {
        string? problem = Problem();
        if (problem is not null) { throw new InvalidOperationException($"release manifest: {problem}"); }
        // An empty release-build note signs as the build line alone, so Parse sees no extra empty
        // line after it.
        string signedNotes = ReleaseBuild ? Notes.Length == 0 ? BuildLine : $"{BuildLine}\n{Notes}" : Notes;
        return string.Join('\n',
            Header,
            $"version: {Version}",
            $"file: {File}",
            $"sha256: {Sha256}",
            $"size: {Size.ToString(CultureInfo.InvariantCulture)}",
            $"minimum: {Minimum}",
            $"issued: {Issued}",
            "notes:",
            signedNotes);
    }

    /// <summary>The manifest a text says, or null: it has to be this text, exactly, and a form that says
    /// it cannot be shipped says nothing. A size that is not spelt out as a number is refused.</summary>
    public static ReleaseManifest? Parse(string? text)
    {
        if (text is null) { return null; }
        string[] lines = text.Split('\n');
        // Nine lines at least: header, six fields, "notes:", then one notes line that may be
        // empty.
        if (lines.Length < 9 || lines[0] != Header || lines[7] != "notes:") { return null; }
        string? version = Field(lines[1], "version"), file = Field(lines[2], "file"),
                sha = Field(lines[3], "sha256"), size = Field(lines[4], "size"),
                minimum = Field(lines[5], "minimum"), issued = Field(lines[6], "issued");
        if (version is null || file is null || sha is null || size is null || minimum is null
            || issued is null || !long.TryParse(size, NumberStyles.None, CultureInfo.InvariantCulture, out long bytes))
        { return null; }
        // A first notes line equal to the build line marks a release build; that line is taken out
        // of the notes and the rest stays as they are.
        bool releaseBuild = lines[8] == BuildLine;
        var candidate = new ReleaseManifest(
            version, file, sha, bytes, minimum, issued, string.Join('\n', lines[(releaseBuild ? 9 : 8)..]), releaseBuild);
        // Comparing the rebuilt text with the input refuses any other spelling, such as "+5" or
        // "05" in the size, or extra spaces.
        return candidate.Problem() is null && candidate.Canonical() == text ? candidate : null;
    }

    /// <summary>The release manifest a text and its signature say, or null: the signature has to be the
    /// release key's, over exactly this text.</summary>
    public static ReleaseManifest? Verify(string? releasePublicKey, string? canonical, string? signature)
    {
        // Parsing comes first, so the signature is checked only over text that rebuilds exactly.
        ReleaseManifest? manifest = Parse(canonical);
        if (manifest is null) { return null; }
        // The station number has no part in this check; the identity only carries the key so it
        // can be checked and verified.
        var identity = new RegisterIdentity(1, releasePublicKey!);
        return identity.Problem() is null && RegisterSignatures.Verify(identity, "site-release", canonical!, signature)
            ? manifest : null;
    }

    /// <summary>A line's value; the separator is <c>": "</c> exactly, one space.</summary>
    internal static string? Field(string line, string name)
        => line.StartsWith(name + ": ", StringComparison.Ordinal) ? line[(name.Length + 2)..] : null;
}
