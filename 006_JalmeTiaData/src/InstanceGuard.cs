using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace JalmeTia.Data;

/// <summary>
/// Holds the store's instance mutex for the length of the process. Acquiring it is the whole
/// duplicate-detection mechanism: the kernel releases an abandoned Windows mutex when the process
/// dies, however it died - clean exit, crash, or being killed from Task Manager. The next launch
/// finds it free.
/// </summary>
/// <remarks>
/// <para>The name is per folder, not per machine: a copy keeping its records in another folder takes
/// another mutex. Two copies sharing a folder collide, and the one that asked second is turned away.</para>
/// </remarks>
public sealed class InstanceGuard : IDisposable
{
    /// <summary>The mutex's name starts with this; the rest of it identifies the store.</summary>
    public const string Prefix = @"Global\JalmeTia-";

    /// <summary>The message the second copy shows.</summary>
    public const string AlreadyRunning =
        "GT-Mall-Manager is already running on this computer. Switch to the copy that is open - it may be " +
        "under another Windows login - rather than starting a second one.";

    private readonly Mutex _mutex;
    private bool _released;

    private InstanceGuard(Mutex mutex, string name, string folder)
    {
        _mutex = mutex;
        Name = name;
        Folder = folder;
    }

    /// <summary>The mutex's name - see <see cref="MutexName(string)"/>.</summary>
    public string Name { get; }

    /// <summary>The folder the mutex stands for, as a full path without a trailing separator.</summary>
    public string Folder { get; }

    /// <summary>
    /// The name this machine's store uses, for the folder it keeps its records in. Two paths
    /// spelling one folder differently - a different case on Windows, or a trailing separator - name one
    /// mutex between them.
    /// </summary>
    public static string MutexName(string folder)
        => MutexName(folder, Prefix);

    /// <summary>
    /// The name this machine's store uses under a given prefix: a different prefix is a different
    /// namespace, so two prefixes never share a mutex.
    /// </summary>
    public static string MutexName(string folder, string prefix)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(prefix);
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);

        // The path is made full and its trailing separator removed first, so a relative path and
        // one ending in a separator hash to the same name as the plain full path.
        var spelled = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        if (OperatingSystem.IsWindows())
        {
            // Windows paths ignore case, so the path is upper-cased there. On other systems two
            // spellings differing in case are two folders, and take two mutexes.
            spelled = spelled.ToUpperInvariant();
        }

        // The path is hashed because a mutex name may not contain backslashes. 32 hex characters
        // keep the first 128 bits of the hash.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(spelled));
        return prefix + Convert.ToHexStringLower(hash)[..32];
    }

    /// <summary>Takes the store's mutex for this process, or returns null: another copy holds it.</summary>
    public static InstanceGuard? TryTake(string folder)
        => TryTake(folder, Prefix);

    /// <summary>
    /// Takes the mutex under the given prefix, or returns null: another copy holds it.
    /// </summary>
    public static InstanceGuard? TryTake(string folder, string prefix)
    {
        var name = MutexName(folder, prefix);

        Mutex mutex;
        try
        {
            // The mutex is opened without owning it, so that the ownership question is asked once,
            // in the wait below.
            mutex = new Mutex(false, name);
        }
        catch (UnauthorizedAccessException)
        {
            // The name is held by a copy whose security descriptor this login may not write to: still a copy
            // running, which is all this question is asking about.
            return null;
        }

        try
        {
            // A zero timeout asks without blocking: the mutex is either free now or another copy
            // holds it.
            if (!mutex.WaitOne(TimeSpan.Zero))
            {
                // A handle that did not win the mutex is closed at once, so nothing keeps the name
                // open on the other copy's behalf.
                mutex.Dispose();
                return null;
            }
        }
        catch (AbandonedMutexException)
        {
            // Taken all the same: this process now owns it, and owes a release like any other owner.
        }

        // The folder is stored in the same spelling the name was built from, except for the
        // Windows upper-casing.
        return new InstanceGuard(mutex, name, Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)));
    }

    /// <summary>Releases the mutex. The process also releases it by exiting without disposing.</summary>
    /// <remarks>
    /// Releasing on the thread that took the mutex is the rule .NET enforces.
    /// </remarks>
    public void Dispose()
    {
        // A second Dispose returns here, so the release below runs at most once.
        if (_released)
        {
            return;
        }

        // The flag is set before the release, so a release that throws still counts as done.
        _released = true;
        try
        {
            _mutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // Not owned on this thread any more - whatever took it away has already released it,
            // which is the state this method is here to arrange.
        }

        // The handle is closed even when the release found nothing to release.
        _mutex.Dispose();
    }
}
