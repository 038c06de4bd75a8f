using System.Threading;
using JalmeTia.Core.Install;

namespace JalmeTia.App;

/// <summary>This Windows user's own folders, moved from the name earlier builds gave them
/// (<see cref="LegacyNames.UserFolderName"/>) to the current one before any code reads them.</summary>
internal static class UserFolders
{
    /// <summary>Moves each old folder there is, one program at a time; says what was done, one
    /// sentence per folder found under the old name.</summary>
    public static IReadOnlyList<string> Settle()
    {
        // A second copy starting at the same moment waits rather than moving the same folder.
        using var gate = new Mutex(false, ProgramIdentity.MutexPrefix + "user-folders-" + Environment.UserName);
        try { gate.WaitOne(); }
        catch (AbandonedMutexException) { } // The other copy ended mid-move; this one goes on with it.
        try
        {
            return new[]
                {
                    Move(Environment.SpecialFolder.LocalApplicationData, ProgramIdentity.UserFolder()),
                    Move(Environment.SpecialFolder.MyDocuments, ProgramIdentity.DocumentsFolder()),
                }
                .Where(moved => moved.Outcome != UserMoveOutcome.Nothing)
                .Select(moved => moved.Said)
                .ToList();
        }
        finally
        {
            gate.ReleaseMutex();
        }
    }

    /// <summary>The old folder under <paramref name="root"/> moved to <paramref name="current"/>: whole when
    /// there is none yet, else entry by entry, an entry the new folder already holds staying where it was.</summary>
    private static UserMoveResult Move(Environment.SpecialFolder root, string current)
    {
        var old = Path.Combine(Environment.GetFolderPath(root), LegacyNames.UserFolderName);
        if (!Directory.Exists(old) || string.Equals(Path.GetFullPath(old), Path.GetFullPath(current), StringComparison.OrdinalIgnoreCase))
            return new UserMoveResult(UserMoveOutcome.Nothing, string.Empty);
        try
        {
            if (!Directory.Exists(current))
            {
                Directory.Move(old, current);
                return new UserMoveResult(UserMoveOutcome.Moved, $"{old} was moved to {current}");
            }
            var kept = 0;
            foreach (var entry in Directory.EnumerateFileSystemEntries(old).ToList())
            {
                var to = Path.Combine(current, Path.GetFileName(entry));
                if (File.Exists(to) || Directory.Exists(to)) { kept++; continue; }
                if (Directory.Exists(entry)) Directory.Move(entry, to);
                else File.Move(entry, to);
            }
            if (kept == 0) Directory.Delete(old);
            return new UserMoveResult(UserMoveOutcome.Merged, kept == 0
                ? $"{old} was merged into {current}"
                : $"{old} was merged into {current}; {kept} of its entries are also in {current} and stay in {old}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new UserMoveResult(UserMoveOutcome.Failed, $"{old} could not be moved to {current}: {ex.Message}");
        }
    }
}
