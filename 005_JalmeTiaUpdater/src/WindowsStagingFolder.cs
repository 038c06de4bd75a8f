using System.Runtime.Versioning;
using System.Security.AccessControl;
using JalmeTia.Core.Update;

namespace JalmeTia.Updater;

/// <summary>
/// Readies the helper's own staging folder: whatever an earlier run left is taken away, and the
/// folder is made again empty, open to SYSTEM and administrators only, whatever the folder around
/// it allows.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsStagingFolder : IStagingFolder
{
    /// <summary>Full access for SYSTEM and administrators down the tree; nothing inherited (the P flag).</summary>
    private const string StagingAccess = "D:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)";

    public void Prepare(string path)
    {
        // A recursive delete on Windows takes a link away without following it.
        if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        var access = new DirectorySecurity();
        access.SetSecurityDescriptorSddlForm(StagingAccess);
        new DirectoryInfo(path).Create(access);
    }
}
