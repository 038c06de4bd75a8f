namespace JalmeTia.ViewModels.Infrastructure;

/// <summary>
/// A desktop that has none, for headless hosts and tests: no link opens, nothing is copied
/// and no program file is found.
/// </summary>
public sealed class NoDesktop : IDesktop
{
    /// <summary>
    /// Every call reports failure, so callers take the path for a desktop that could not do it.
    /// </summary>
    public bool OpenLink(Uri page) => false;

    public bool Copy(string text) => false;

    public string? ProgramFile(string name) => null;
}
