namespace JalmeTia.ViewModels.Infrastructure;

/// <summary>The headless source: never any. The hosts wire their own.</summary>
public sealed class NoPictureSource : IPictureSource
{
    /// <summary>
    /// False, so paste controls can stay disabled.
    /// </summary>
    public bool CanPaste => false;

    /// <summary>
    /// Always an empty list, never null, so callers can iterate without checks.
    /// </summary>
    public IReadOnlyList<PictureFile> Pasted() => [];

    public IReadOnlyList<PictureFile> Pick() => [];
}
