/*
 * Checks how the updater command line parses. Each of four verbs is tested alone, then malformed
 * input, then the --release-key option on release and developer builds. Without that option, the
 * release key is whatever UpdatePolicy.ReleaseKey gives for a release build with no override.
 */
using JalmeTia.Core.Update;

namespace JalmeTia.Tests.Core;

public sealed class UpdaterCommandTests
{
    [Theory]
    [InlineData("--apply", UpdaterVerb.Apply)]
    [InlineData("--install-task", UpdaterVerb.InstallTask)]
    [InlineData("--settle-data", UpdaterVerb.SettleData)]
    [InlineData("--register-keys", UpdaterVerb.RegisterKeys)]
    public void Each_verb_parses_alone(string verb, UpdaterVerb expected)
    {
        var command = UpdaterCommand.Parse([verb], developerBuild: false);

        Assert.Equal(expected, command.Verb);
        Assert.Null(command.Problem);
        // No override on a release build: the key is the policy's answer for false and null.
        Assert.Equal(UpdatePolicy.ReleaseKey(false, null), command.ReleaseKey);
    }

    [Theory]
    [InlineData]
    [InlineData("--bogus")]
    [InlineData("--apply", "--settle-data")]
    public void A_malformed_command_is_answered_with_the_usage(params string[] args)
    {
        var command = UpdaterCommand.Parse(args, developerBuild: false);

        Assert.Equal(UpdaterVerb.Unknown, command.Verb);
        Assert.Equal(UpdaterCommand.Usage, command.Problem);
    }

    [Fact]
    public void A_release_build_takes_no_release_key_from_the_command_line()
    {
        // On a release build, the option turns the whole command Unknown even though --apply is
        // valid.
        var command = UpdaterCommand.Parse(["--apply", "--release-key", "p256:v1:other"], developerBuild: false);

        Assert.Equal(UpdaterVerb.Unknown, command.Verb);
        // Only the start of the message is fixed, so its wording after that may change.
        Assert.StartsWith("--release-key is for development builds", command.Problem);
    }

    [Fact]
    public void A_developer_build_takes_the_release_key_from_the_command_line()
    {
        // On a developer build, the key string is taken exactly as written.
        var command = UpdaterCommand.Parse(["--apply", "--release-key", "p256:v1:other"], developerBuild: true);

        Assert.Equal(UpdaterVerb.Apply, command.Verb);
        Assert.Null(command.Problem);
        Assert.Equal("p256:v1:other", command.ReleaseKey);
    }
}
