namespace JalmeTia.ViewModels.Infrastructure;

/// <summary>The headless opener: opens nothing. The hosts wire their own.</summary>
public sealed class NoFolderOpener : IFolderOpener
{
    /// <summary>
    /// Deliberately does nothing, for hosts without a file manager.
    /// </summary>
    public void Open(string path) { }
}
