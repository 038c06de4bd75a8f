using JalmeTia.Core;

namespace JalmeTia.Data.Update;

/// <summary>What the next program is started with - carrying whether an update is on its
/// way, so a waiting update is not dropped.</summary>
public static class ClosingProgram
{
    /// <summary>The arguments for the next program, saying whether an update is on its
    /// way.</summary>
    /// <param name="next">The program the clerk closes with.</param>
    /// <param name="updates">This machine's update desk, if it has one.</param>
    /// <param name="couldNotRead">What to do when the desk could not be read.</param>
    public static IReadOnlyList<string> Next(
        NextStart next, IUpdateDesk updates, Action<Exception>? couldNotRead = null)
    {
        ArgumentNullException.ThrowIfNull(next);
        var pending = false;
        // A missing desk counts as no update; a failing one is reported but does not stop the
        // close.
        try { pending = updates?.UpdateOnItsWay ?? false; }
        catch (Exception ex) { couldNotRead?.Invoke(ex); }
        // Built from whatever pending ended as, so the next program still starts after a read
        // failure.
        return next.Arguments(pending);
    }
}
