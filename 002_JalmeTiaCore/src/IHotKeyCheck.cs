namespace JalmeTia.Core;

/// <summary>Finds which of the program's hot keys are already taken on this machine.</summary>
public interface IHotKeyCheck
{
    /// <summary>
    /// Only the keys passed in are checked; an empty list has nothing to find taken.
    /// </summary>
    TakenKeysResult Check(IReadOnlyList<HotKey> keys);
}
