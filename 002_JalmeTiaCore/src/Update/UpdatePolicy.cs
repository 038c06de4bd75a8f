namespace JalmeTia.Core.Update;

/// <summary>Which key verifies a manifest, and whether the behaviour-changing verbs may run at all.</summary>
/// <remarks>
/// Lives beside the rest of the update contract rather than in the helper's assembly: the
/// launch side must answer the same question, and neither process is an honest home for the
/// other's decision.
/// </remarks>
public static class UpdatePolicy
{
    /// <summary>The variable that supplies the test release key (Debug builds only).</summary>
    public const string TestKeyVariable = "GTMM_RELEASE_TEST_KEY";

    /// <summary>The test release key's value on this read — only in a Debug build.</summary>
    public static string? TestKey(bool developerBuild, Func<string, string?> read)
    {
        // A blank value counts as unset, so setting the variable to empty does not switch to a
        // test key.
        var value = ProgramSwitches.Variable(TestKeyVariable, read, developerBuild);
        return value is { Length: > 0 } test ? test : null;
    }

    /// <summary>True in a release build, and in a Debug build only when a test key is set.</summary>
    public static bool Automatic(bool developerBuild, string? testKey) =>
        !developerBuild || testKey is not null;

    /// <summary>The key verification reads — the test override in Debug, else the embedded key.</summary>
    public static string ReleaseKey(bool developerBuild, string? testKey) =>
        developerBuild && testKey is not null
            ? testKey
            : "p256:v1:MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEla2a5tfclZ9URSPOkgpl6iMOtjALclzGJwo/TXXQyv0kjn+lfuQ5ZtQiM5UChTQqezQ3b+HmX1cnsAEon47IEg==";
}
