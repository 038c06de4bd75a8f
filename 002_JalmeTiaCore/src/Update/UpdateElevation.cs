/*
 * Immutable records carry an elevated update's folders, release key and installed version in, and
 * its started flag, message and outcome out.
 */
namespace JalmeTia.Core.Update;

public sealed record ElevatedUpdateOptions(string UpdatesFolder, string StagingFolder,
    string ReleasePublicKey, string InstalledVersion);
public sealed record ElevatedUpdateResult(bool Started, string Said, UpdateOutcome Outcome);
