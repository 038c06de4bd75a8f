namespace JalmeTia.Core.Install;

/// <summary>
/// Copies a folder's subtree to a new root, file by file, and verifies
/// the copy against the original.
/// </summary>
public static class FolderCopy
{
    /// <summary>
    /// Copies every folder and file under <paramref name="from"/> into
    /// <paramref name="to"/>, which is created if it is not there. Each file
    /// is held exclusively while it is copied, and its copy is flushed to
    /// disk. <paramref name="dataFolder"/> gives the destination root the
    /// data folder's protection.
    /// </summary>
    public static void Copy(
        IFolderFiles files, string from, string to, bool dataFolder)
    {
        ArgumentNullException.ThrowIfNull(files);
        files.CreateDirectory(to, dataFolder);
        foreach (var folder in files.Directories(from))
            files.CreateDirectory(Path.Combine(to, folder));
        foreach (var file in files.Files(from))
        {
            // The source is opened with no sharing, so it cannot change while it is being copied.
            using var source = files.OpenExclusive(Path.Combine(from, file));
            using var destination = files.CreateNew(Path.Combine(to, file));
            source.CopyTo(destination);
            files.Flush(destination);
        }
    }

    /// <summary>
    /// Proves the copy is the original: the same folders and file names,
    /// and the same bytes in each file.
    /// </summary>
    public static void Verify(IFolderFiles files, string original, string copy)
    {
        ArgumentNullException.ThrowIfNull(files);
        // Matching names alone would pass a copy that was cut short, so each file's bytes are
        // compared next.
        if (!files.Directories(original).SequenceEqual(
                files.Directories(copy), StringComparer.Ordinal))
            throw new FolderCopyMismatchException(
                "the copy's folders are not the original's");
        var originalFiles = files.Files(original);
        if (!originalFiles.SequenceEqual(
                files.Files(copy), StringComparer.Ordinal))
            throw new FolderCopyMismatchException(
                "the copy's files are not the original's");
        foreach (var file in originalFiles)
            if (!Hash(files, Path.Combine(original, file))
                    .AsSpan().SequenceEqual(
                        Hash(files, Path.Combine(copy, file))))
                throw new FolderCopyMismatchException(
                    file + " differs from the original");
    }

    /// <summary>
    /// Whether two files hold the same bytes. Each file is held exclusively
    /// while it is read.
    /// </summary>
    public static bool SameFile(
        IFolderFiles files, string a, string b)
    {
        ArgumentNullException.ThrowIfNull(files);
        return Hash(files, a).AsSpan().SequenceEqual(Hash(files, b));
    }

    private static byte[] Hash(IFolderFiles files, string path)
    {
        using var data = files.OpenExclusive(path);
        // Two SHA-256 digests are compared instead of holding both files in memory.
        return System.Security.Cryptography.SHA256.HashData(data);
    }
}
