namespace JalmeTia.Core.Install;

/// <summary>
/// IFolderFiles over the real file system. The platform supplies the hooks:
/// one gives a data folder its protection, one takes write access away from
/// ordinary logins, and one counts a file's hard links.
/// </summary>
public sealed class PhysicalFolderFiles : IFolderFiles
{
    private readonly Action<string>? _protectDataFolder;
    private readonly Action<string>? _lockDown;
    private readonly Func<string, int>? _hardLinks;

    /// <summary>
    /// The hooks are the platform's own. Nothing is read at the time.
    /// </summary>
    public PhysicalFolderFiles(
        Action<string>? protectDataFolder = null,
        Action<string>? lockDown = null,
        Func<string, int>? hardLinks = null)
    {
        _protectDataFolder = protectDataFolder;
        _lockDown = lockDown;
        _hardLinks = hardLinks;
    }

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public bool FileExists(string path) => File.Exists(path);

    public IReadOnlyList<string> Directories(string root)
    {
        var found = new List<string>();
        // Sorted ordinally so that Verify can compare two trees item by item.
        found.AddRange(Directory
            .EnumerateDirectories(root, "*", SearchOption.AllDirectories)
            .Select(d => Path.GetRelativePath(root, d))
            .Order(StringComparer.Ordinal));
        return found;
    }

    public IReadOnlyList<string> Files(string root)
    {
        var found = new List<string>();
        found.AddRange(Directory
            .EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(root, f))
            .Order(StringComparer.Ordinal));
        return found;
    }

    public void CreateDirectory(string path, bool dataFolder = false)
    {
        // Makes the folder and any missing parents. A data folder then
        // gets its protection.
        Directory.CreateDirectory(path);
        // Without the hook the folder is created with the permissions it inherits.
        if (dataFolder) _protectDataFolder?.Invoke(path);
    }

    public Stream OpenExclusive(string path) => new FileStream(
        path, FileMode.Open, FileAccess.Read, FileShare.None);

    /// <summary>
    /// CreateNew throws if the file exists, so a copy never overwrites a file already in the
    /// destination.
    /// </summary>
    public Stream CreateNew(string path) => new FileStream(
        path, FileMode.CreateNew, FileAccess.Write, FileShare.None);

    public void Flush(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (stream is FileStream file)
            // Written through to the disk, not only to the system's cache.
            file.Flush(flushToDisk: true);
        else
            stream.Flush();
    }

    public void MoveDirectory(string from, string to) => Directory.Move(from, to);

    public void MoveFile(string from, string to) =>
        File.Move(from, to, overwrite: false);

    public void DeleteDirectory(string path) => Directory.Delete(path, recursive: true);

    public void DeleteFile(string path) => File.Delete(path);

    public void LockDown(string root) => _lockDown?.Invoke(root);

    public void ReleaseAsDataFolder(string root) => _protectDataFolder?.Invoke(root);

    /// <summary>
    /// The first link, or file with more than one hard link, found under
    /// <paramref name="root"/>. Nothing is followed. Null when there is none
    /// or the folder is not there.
    /// </summary>
    public string? LinkProblem(string root)
    {
        var top = new DirectoryInfo(root);
        if (!top.Exists)
            return null;
        // A root that is a link is refused before anything is listed, so its target is never
        // walked.
        if (IsLink(top))
            return root + " is itself a link";
        var folders = new Stack<DirectoryInfo>([top]);
        while (folders.TryPop(out var folder))
        {
            // AttributesToSkip is None, so hidden and system entries are checked too, and
            // IgnoreInaccessible is false, so an unreadable folder throws rather than being passed
            // over.
            foreach (var entry in folder.EnumerateFileSystemInfos(
                "*",
                new EnumerationOptions
                {
                    RecurseSubdirectories = false,
                    AttributesToSkip = FileAttributes.None,
                    IgnoreInaccessible = false,
                }))
            {
                var relative = Path.GetRelativePath(root, entry.FullName);
                if (IsLink(entry))
                    return relative +
                        " is a link (a symbolic link, junction or mount point)";
                // A folder that is a link was caught above, so only real subfolders are pushed and
                // walked.
                if (entry is DirectoryInfo subfolder)
                    folders.Push(subfolder);
                else if ((_hardLinks?.Invoke(entry.FullName) ?? 1) > 1)
                    return relative + " has more than one hard link";
            }
        }
        return null;
    }

    private static bool IsLink(FileSystemInfo entry) =>
        entry.Attributes.HasFlag(FileAttributes.ReparsePoint)
        || entry.LinkTarget is not null;
}
