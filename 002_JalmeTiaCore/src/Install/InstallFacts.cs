namespace JalmeTia.Core.Install;

/// <summary>The file and folder work an install does, asked rather than done directly.</summary>
public interface IFolderFiles
{
    bool DirectoryExists(string path);
    bool FileExists(string path);
    IReadOnlyList<string> Directories(string root);
    IReadOnlyList<string> Files(string root);
    void CreateDirectory(string path, bool dataFolder = false);
    /// <summary>
    /// Opens a file no one else can open at the same time.
    /// </summary>
    Stream OpenExclusive(string path);
    /// <summary>
    /// Creates a file that must not already exist.
    /// </summary>
    Stream CreateNew(string path);
    /// <summary>
    /// Forces written data through to disk before the next step relies on it.
    /// </summary>
    void Flush(Stream stream);
    void MoveDirectory(string from, string to);
    void MoveFile(string from, string to);
    void DeleteDirectory(string path);
    void DeleteFile(string path);
    /// <summary>
    /// Lock a folder down, or release it as a data folder.
    /// </summary>
    void LockDown(string root);
    void ReleaseAsDataFolder(string root);
    /// <summary>
    /// Reports a problem with links under the root.
    /// </summary>
    string LinkProblem(string root);
}

/// <summary>The values an install keeps about itself.</summary>
public interface IInstallRecord
{
    /// <summary>
    /// Values are stored by name; ReadLegacy reads a value kept under an earlier build's name.
    /// </summary>
    string Read(string name);
    void Write(string name, string value);
    void Delete(string name);
    string ReadLegacy(string name);
}

/// <summary>Holds the given folders while nothing else is working in them.</summary>
public interface IRegisterActivity
{
    /// <summary>
    /// The returned handle holds the folders until it is disposed; the out parameter says why they
    /// could not be held.
    /// </summary>
    IDisposable Hold(IReadOnlyList<string> folders, out string why);
}
