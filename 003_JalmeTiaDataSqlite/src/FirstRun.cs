/*
 * Decides whether setup must run: only for Sqlite, and then when a start-over marker sits beside
 * the database or neither the database nor its .ready file exists.
 */
namespace JalmeTia.Data.Sqlite;

public static class FirstRun
{
    public static bool Needed(DataSelection selection, Func<string, bool>? exists = null)
    {
        ArgumentNullException.ThrowIfNull(selection);
        exists ??= File.Exists;
        if (selection.Backend != DataBackend.Sqlite)
        {
            return false;
        }
        return exists(selection.Path + ShopSetup.StartOverSuffix)
            || !exists(selection.Path) && !exists(selection.Path + ".ready");
    }
}
