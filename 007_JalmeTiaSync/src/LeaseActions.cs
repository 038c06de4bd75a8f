namespace JalmeTia.Sync;

/// <summary>The three things a terminal asks of the host, and the fourth only a cashier may (§3.2).</summary>
public static class LeaseActions
{
    /// <summary>Hold the lease if it is free, if I hold it, or if it has gone quiet — and say which it is (§3.1).</summary>
    public const string Take = "take";

    /// <summary>Confirm that I still hold it (§3.1), and learn when I stop.</summary>
    public const string Keep = "keep";

    /// <summary>Let go, when the window closes and the work is drained (§3.1).</summary>
    public const string Release = "release";

    /// <summary>Take it from a terminal that holds it now and has not been heard from in a while (§15.2.2.2, §15.3.7): a cashier only, and only after the warning (§11.1.5).</summary>
    public const string Break = "break";
}
