namespace JalmeTia.Data.Sqlite;

/// <summary>What changing the database lock left behind, so the one-time note and the screen can speak plainly.</summary>
public sealed record KeyRollOutcome(JalmeTia.Core.Security.KeyRoll Roll, string Said,
    IReadOnlyList<int> NotTaken)
{
    /// <summary>
    /// What the manager still has to change by hand, for the screen and the one-time record: pairing the card terminal again,
    /// the vendors' tax IDs typed under the old key, and a new recovery key together with restore by sign-in.
    /// </summary>
    public static IReadOnlyList<string> ChangeAtSource { get; } =
    [
        "Pair the card terminal again (Settings > Devices): its pairing code is still the same code, only locked again with the new key.",
        "Vendors' tax IDs typed before the lock was changed could be read by whoever has the old key. Ask your accountant or lawyer whether you must tell those vendors.",
        "Print a new recovery key (Settings > Backup, Alt+P), and set up restore by sign-in again if the shop uses it (Alt+L): the sheet in the safe does not open backups made from now on - keep it too, for the older ones.",
    ];
}
