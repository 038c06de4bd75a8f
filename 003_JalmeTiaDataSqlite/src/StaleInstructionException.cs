namespace JalmeTia.Data.Sqlite;

/// <summary>
/// An instruction from the site no longer fits what this register holds: it was signed for a
/// state that has changed since, and is asked for again rather than carried out.
/// </summary>
public sealed class StaleInstructionException(string message) : InvalidOperationException(message);
