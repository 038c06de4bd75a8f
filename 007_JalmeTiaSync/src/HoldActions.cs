namespace JalmeTia.Sync;

/// <summary>The two things a device asks of a held sale: to take it, and to stop holding it when it lets go.</summary>
public static class HoldActions
{
    /// <summary>
    /// Take the sale if it is free or someone else's, and say who holds it when not.
    /// </summary>
    public const string Take = "take";

    /// <summary>
    /// Let the sale go.
    /// </summary>
    public const string Release = "release";
}
