namespace JalmeTia.Core.Install;

/// <summary>
/// Sends a launch under the launcher's old file name on to the current
/// launcher in the same folder, so an old shortcut or file association
/// still reaches the register.
/// </summary>
public static class LegacyLaunch
{
    /// <summary>
    /// When <paramref name="processPath"/> names the old launcher, returns
    /// the current launcher in the same folder, if it is there. Returns null
    /// for everything else.
    /// </summary>
    public static string? Redirect(string? processPath, Func<string, bool> exists)
    {
        ArgumentNullException.ThrowIfNull(exists);
        string folder;
        // The name match ignores case, as Windows file names do.
        if (string.IsNullOrEmpty(processPath)
            || !string.Equals(
                Path.GetFileName(processPath),
                "LordaRexPos.App.exe",
                StringComparison.OrdinalIgnoreCase)
            || Path.GetDirectoryName(processPath) is not { Length: > 0 } located)
            return null;
        folder = located;
        var redirectTo = Path.Combine(folder, ProgramIdentity.AppExe);
        // When the current launcher is absent, null sends nowhere.
        return !exists(redirectTo) ? null : redirectTo;
    }
}
