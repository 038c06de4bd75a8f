namespace JalmeTia.Sync;

/// <summary>The three things a terminal asks of the host, and the fourth only a cashier may.</summary>
public static class LeaseActions
{
    /// <summary>Hold the lease if it is free, if I hold it, or if it has gone quiet — and say which it is.</summary>
    public const string Take = "take";

    /// <summary>Confirm that I still hold it, and learn when I stop.</summary>
    public const string Keep = "keep";

    /// <summary>Let go, when the window closes and the work is drained.</summary>
    public const string Release = "release";

    /// <summary>Take it from a terminal that holds it now and has not been heard from in a while: a cashier only, and only after the warning.</summary>
    public const string Break = "break";
}
