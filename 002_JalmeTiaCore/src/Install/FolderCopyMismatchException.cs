namespace JalmeTia.Core.Install;

/// <summary>A copy that does not match its original.</summary>
public sealed class FolderCopyMismatchException : IOException
{
    /// <summary>
    /// It derives from IOException so that callers catching IOException also handle a mismatch.
    /// </summary>
    public FolderCopyMismatchException(string message)
        : base(message)
    {
    }
}
