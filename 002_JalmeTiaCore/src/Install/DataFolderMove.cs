using JalmeTia.Core.Diagnostics;

namespace JalmeTia.Core.Install;

/// <summary>
/// Moves where the register's data lives. It copies first and switches the
/// pointer after, so the data is never only half there.
///
/// It copies into a folder beside the destination and verifies the copy file
/// by file. It then switches the pointer, and only after that removes the
/// original. Until the pointer has been switched the original is untouched,
/// and on failure the original is the data.
///
/// This runs with administrative rights. A folder that is a link, or that
/// holds a link or a file with more than one hard link, is never followed.
/// A folder is shut to ordinary logins before it is checked, and a problem
/// found refuses the move.
/// </summary>
public sealed class DataFolderMove
{
    /// <summary>
    /// The data folder on the way out, with the data folder on the way in,
    /// until the move has been carried out.
    /// </summary>
    public const string MoveValue = "DataMove";

    /// <summary>What the copy is called, until it is switched in.</summary>
    public const string StagingSuffix = ".moving";

    private readonly IInstallRecord _record;
    private readonly IFolderFiles _files;
    private readonly IRegisterActivity _activity;
    private readonly IErrorLog? _errors;

    public DataFolderMove(
        IInstallRecord record, IFolderFiles files, IRegisterActivity activity,
        IErrorLog? errors = null)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(activity);
        _record = record;
        _files = files;
        _activity = activity;
        _errors = errors;
    }

    /// <summary>
    /// Carries the data to <paramref name="target"/> and writes the pointer
    /// there. Anything already there that is not a copy this move made is
    /// left as it is.
    /// </summary>
    public DataMoveResult Run(string target)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        target = Full(target);

        // The journal is read before anything is written, so a move cut short earlier can be
        // recognised and finished or cleaned up.
        var journal = Journal(_record.Read(MoveValue));
        var pointer = _record.Read(DataHome.DataDirValue);
        // An empty current value falls back to the older key, so an install that predates the
        // current key still finds its data.
        if (string.IsNullOrEmpty(pointer))
            pointer = _record.ReadLegacy(DataHome.DataDirValue);
        // A pointer that is relative or names a missing folder counts as no data at all, so the
        // move writes the target as a fresh home.
        var marked = string.IsNullOrEmpty(pointer)
            || !Path.IsPathFullyQualified(pointer)
            || !_files.DirectoryExists(pointer)
                ? null
                : Full(pointer);
        if (marked is null)
        {
            // Nothing is there yet, and any unfinished move record is
            // cleared. The data starts in its place from the first.
            _record.Write(DataHome.DataDirValue, target);
            _record.Delete(MoveValue);
            return new DataMoveResult(
                DataMoveOutcome.Fresh, target,
                "the register's data folder is " + target);
        }
        // Comparison goes through Same, so a trailing separator or, on Windows, a difference in
        // case does not start a second move.
        if (Same(marked, target))
            return Settled(target, journal);

        // The pointer is written back in full when the current record does
        // not already name the folder the data is in.
        var written = _record.Read(DataHome.DataDirValue);
        // The pointer may have come from the legacy key. Writing it under the current key first
        // means a failure later still leaves the current key naming the live data.
        if (string.IsNullOrEmpty(written)
            || !Path.IsPathFullyQualified(written) || !Same(written, marked))
            _record.Write(DataHome.DataDirValue, marked);

        // The register must not be using either folder while it is moved,
        // so the door is shut first.
        using var held = _activity.Hold([marked, target], out var heldSaid);
        // A null hold means some register is still using one of the folders; nothing has been
        // touched at this point.
        if (held is null)
            return new DataMoveResult(
                DataMoveOutcome.Busy, marked,
                "the data stays in " + marked + " for now: " + heldSaid);

        if (_files.DirectoryExists(target))
        {
            // A folder that is not this move's copy of this data may be
            // somebody's data, so it is never overwritten.
            if (journal is not { } mine
                || !Same(mine.From, marked) || !Same(mine.To, target))
                return new DataMoveResult(
                    DataMoveOutcome.BothPresent, marked,
                    $"the data stays in {marked}: {target} already exists " +
                    "and is not a copy this move made; nothing was changed");

            // This move's earlier copy is taken away whole and remade,
            // unless it holds something that must not be followed.
            if (Shut(target).Problem is { } tarLinked)
                return Flagged(
                    new DataMoveResult(
                        DataMoveOutcome.Failed, marked,
                        $"the data stays in {marked}: the earlier copy " +
                        $"{target} is not safe to remove ({tarLinked}); " +
                        "nothing was changed"),
                    tarLinked);
            // Reached only when the journal names exactly this source and target, so what is
            // deleted is this move's own earlier copy.
            _files.DeleteDirectory(target);
        }
        var staged = target + StagingSuffix;
        try
        {
            // An earlier copy that never got switched in is removed. One
            // that holds a link is left where it is, and the move is
            // refused.
            if (_files.DirectoryExists(staged)
                && RemoveSafely(staged) is { } leftover)
                return Flagged(
                    new DataMoveResult(
                        DataMoveOutcome.Failed, marked,
                        $"the data stays in {marked}: {staged} is " +
                        $"there and holds a link ({leftover}), so it " +
                        "is left where it is for someone to look at; " +
                        "nothing was moved"),
                    leftover);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException)
        {
            // Nothing has changed the source or the pointer yet, so failing here leaves the data
            // as it was.
            return new DataMoveResult(
                DataMoveOutcome.Failed, marked,
                $"the data stays in {marked}: an earlier copy " +
                $"{staged} could not be removed ({ex.Message}); " +
                "nothing was moved");
        }

        // The data is shut to ordinary logins before it is copied. A
        // problem found in it refuses the move, and its permissions are
        // put back.
        try
        {
            // Shut checks for links, then locks the folder and checks again, so a link made
            // between the two checks is still caught.
            var (srcProblem, srcShut) = Shut(marked);
            if (srcProblem is not null)
            {
                var said =
                    $"the data stays in {marked}: it holds what an " +
                    $"elevated move must not follow ({srcProblem}); " +
                    "nothing was moved";
                // The permissions are put back only when the folder was actually shut; a folder
                // refused on the first check was never changed.
                return Flagged(
                    srcShut ? Unshut(marked, said)
                        : new DataMoveResult(
                            DataMoveOutcome.Failed, marked, said),
                    srcProblem);
            }
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException)
        {
            // Shut may have thrown after LockDown, so the permissions are put back in this case
            // too.
            return Unshut(
                marked,
                $"the data stays in {marked}: it could not be taken away " +
                $"from ordinary logins for the move ({ex.Message}); " +
                "nothing was moved");
        }

        // The journal is written before the copy starts. If the process dies during the copy, the
        // next run knows the staging folder is its own.
        _record.Write(MoveValue, marked + "|" + target);
        try
        {
            _files.CreateDirectory(staged, dataFolder: false);
            // The staging folder is shut and must be empty. This refuses one that appeared between
            // the cleanup and now, or that is a link.
            if (Shut(staged).Problem is not null
                || _files.Directories(staged).Count
                    + _files.Files(staged).Count
                    > 0)
                throw new IOException(
                    staged + " was not empty, or not a folder of its " +
                    "own, when the copy began");
            FolderCopy.Copy(_files, marked, staged, dataFolder: false);
            // A mismatch throws FolderCopyMismatchException, an IOException, so it takes the same
            // rollback path as a failed copy.
            FolderCopy.Verify(_files, marked, staged);
            // The verified copy gets the data folder's permissions and is
            // switched into place. The pointer follows only after that.
            _files.ReleaseAsDataFolder(staged);
            // The rename happens before the pointer is written. A crash between the two leaves the
            // pointer on the untouched original.
            _files.MoveDirectory(staged, target);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException)
        {
            var said =
                $"the data stays in {marked}: the copy to {target} " +
                $"could not be made or did not check out ({ex.Message})";
            // The staging copy is removed when that is safe. One that
            // holds a link is left for someone to look at.
            string? linkedAt = null;
            try
            {
                if (_files.DirectoryExists(staged)
                    && RemoveSafely(staged) is { } leftover)
                {
                    linkedAt = leftover;
                    said += $"; {staged} holds a link ({leftover}) and is " +
                        "left where it is for someone to look at";
                }
            }
            catch (Exception cleanup) when (
                cleanup is IOException or UnauthorizedAccessException)
            {
                said += $"; the unfinished copy {staged} is removed next time " +
                    $"({cleanup.Message})";
            }
            // The journal is cleared so that the next run does not treat a target folder made by
            // someone else as this move's copy.
            _record.Delete(MoveValue);
            var back = Unshut(marked, said);
            return linkedAt is null ? back : Flagged(back, linkedAt);
        }
        // This is the switch. From here on the target holds the data, and a failure only leaves
        // the old folder behind.
        _record.Write(DataHome.DataDirValue, target);
        return RemoveOld(
            marked, target, DataMoveOutcome.Moved,
            "the register's data moved from " + marked + " to " + target);
    }

    /// <summary>
    /// The pointer already says the data is where the move put it. What is
    /// left to settle is the old folder, if there is one.
    /// </summary>
    private DataMoveResult Settled(
        string target, (string From, string To)? journal)
    {
        // The pointer is written again as the full target path.
        _record.Write(DataHome.DataDirValue, target);

        // The journal still names an old folder when an earlier attempt
        // switched in but could not take the old folder away. The journal
        // is cleared only once that folder is gone.
        if (journal is { } mine
            && Same(mine.To, target) && !Same(mine.From, target)
            && _files.DirectoryExists(mine.From))
        {
            // The old folder is removed only while no register holds it or the target.
            using var held = _activity.Hold([mine.From, target], out var heldSaid);
            if (held is null)
                return new DataMoveResult(
                    DataMoveOutcome.MovedOldLeft, target,
                    $"the register's data is in {target}; the old folder " +
                    $"{mine.From} is removed next time ({heldSaid})");

            // The folder is shut before it is removed, and a folder that
            // holds a link is not followed.
            try
            {
                if (Shut(mine.From).Problem is { } mineLinked)
                    return new DataMoveResult(
                        DataMoveOutcome.MovedOldLeft, target,
                        $"the register's data is in {target}; the old folder " +
                        $"{mine.From} is left, shut, as it holds what an " +
                        $"elevated delete must not follow ({mineLinked})");
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException)
            {
                return new DataMoveResult(
                    DataMoveOutcome.MovedOldLeft, target,
                    $"the register's data is in {target}; the old folder " +
                    $"{mine.From} is removed next time ({ex.Message})");
            }

            return RemoveOld(
                mine.From, target, DataMoveOutcome.FinishedEarlierMove,
                "the register's data is in " + target +
                "; finished an earlier move by removing the old folder " +
                mine.From);
        }

        // Reached only when no old folder remains to remove, so the journal has nothing left to
        // finish.
        _record.Delete(MoveValue);

        // A leftover copy beside the destination is removed, without
        // following any link in it.
        try
        {
            if (_files.DirectoryExists(target + StagingSuffix)
                && RemoveSafely(target + StagingSuffix) is { } stale)
                return Flagged(
                    new DataMoveResult(
                        DataMoveOutcome.AlreadyThere, target,
                        $"the register's data is in {target}; a leftover " +
                        $"copy {target + StagingSuffix} holds a link " +
                        $"({stale}) and is left where it is"),
                    stale);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException)
        {
            return new DataMoveResult(
                DataMoveOutcome.AlreadyThere, target,
                $"the register's data is in {target}; a leftover copy " +
                $"could not be removed ({ex.Message})");
        }

        return new DataMoveResult(
            DataMoveOutcome.AlreadyThere, target,
            "the register's data is in " + target);
    }

    /// <summary>
    /// Checks <paramref name="root"/> for links. When it has none, the
    /// folder is shut to ordinary logins and checked again. Returns the
    /// problem found, if any, and whether the folder was shut.
    /// </summary>
    private (string? Problem, bool Shut) Shut(string root)
    {
        // The first check runs before LockDown, so a linked tree never has its permissions
        // changed.
        var problem = _files.LinkProblem(root);
        if (problem is not null)
            return (problem, false);
        _files.LockDown(root);
        // Checked again after the lock, as the tree could have changed before ordinary logins were
        // shut out.
        return (_files.LinkProblem(root), true);
    }

    private string? RemoveSafely(string folder)
    {
        var linked = Shut(folder);
        if (linked.Problem is not null)
            return linked.Problem;
        // Reached only when the locked folder was found free of links, so the recursive delete
        // follows none.
        _files.DeleteDirectory(folder);
        return null;
    }

    /// <summary>
    /// Names what held the move up where the installer can see it, rather
    /// than waiting for someone to trip over it another way.
    /// </summary>
    private DataMoveResult Flagged(DataMoveResult result, string linked)
    {
        _errors?.Write(
            "the data move (settle-data)",
            result.Said, new IOException(linked));
        return result;
    }

    private DataMoveResult Unshut(string live, string said)
    {
        // This gives back the data folder's protection that Shut replaced.
        try { _files.ReleaseAsDataFolder(live); }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException)
        {
            said = said + "; its permissions could not be put back (" +
                ex.Message + ") - the installer sets them again";
        }
        return new DataMoveResult(DataMoveOutcome.Failed, live, said);
    }

    private DataMoveResult RemoveOld(
        string old, string target,
        DataMoveOutcome done, string said)
    {
        try
        {
            // The delete is recursive. The old folder was shut and checked during the move, or in
            // Settled before this call.
            _files.DeleteDirectory(old);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException)
        {
            // The switch already happened, and the journal still names the
            // old folder, so the next attempt removes it. An error here
            // must not change the result of a move that already worked.
            return new DataMoveResult(
                DataMoveOutcome.MovedOldLeft, target,
                $"the register's data is in {target}; the old folder {old} " +
                $"is removed next time ({ex.Message})");
        }

        // The journal is cleared only once the old folder is gone, so a failed delete is retried
        // on the next run.
        _record.Delete(MoveValue);
        return new DataMoveResult(done, target, said);
    }

    /// <summary>
    /// The journal value holds the source first and the target second,
    /// separated by '|'.
    /// </summary>
    private static (string From, string To)? Journal(string? value)
    {
        var parts = value?.Split('|');
        // Exactly two non-empty, fully qualified parts are required; for example "C:\a|D:\b" gives
        // (C:\a, D:\b), while "C:\a" or "a|b" gives null.
        return parts is not [{ Length: > 0 } from, { Length: > 0 } to]
            || !Path.IsPathFullyQualified(from)
            || !Path.IsPathFullyQualified(to)
                ? null
                : (Full(from), Full(to));
    }

    /// <summary>
    /// "C:\Data\" and "C:\Data" both become "C:\Data", so stored paths and comparisons agree.
    /// </summary>
    private static string Full(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// Windows paths ignore case; elsewhere they are compared exactly.
    /// </summary>
    private static bool Same(string a, string b) =>
        string.Equals(
            Full(a), Full(b),
            OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal);
}
