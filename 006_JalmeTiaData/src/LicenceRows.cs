namespace JalmeTia.Data;

/// <summary>
/// The names this writer keeps its machine-owned licence state in, one row each.
/// </summary>
public static class LicenceRows
{
    /// <summary>The whole of the licence this store holds, as one document.</summary>
    public const string Licence = "licence";

    /// <summary>Working credentials this register has been issued for its admin device pairings,
    /// as one document, independent of <see cref="Licence"/>.</summary>
    public const string Seats = "licence-seats";

    /// <summary>The keys the issuer revealed for this document.</summary>
    public const string Keys = "licence-keys";

    /// <summary>The clock of the last record this store saw. Deliberately outside of a backup: restoring
    /// an older till's data is that till's clock running back.</summary>
    public const string Clock = "licence-clock";

    /// <summary>The last check in with the Authority, and anything that blocks the next one.</summary>
    public const string CheckIn = "licence-check-in";

    /// <summary>Where a licence that is still running the previous line stands: a document the holder
    /// has to sign for before the migration window closes, and the signature that answered it. See
    /// <see cref="LicenceMigration"/>.</summary>
    public const string Migration = "licence-migration";

    /// <summary>The remote administrator's retained instructions: a policy this register accepted
    /// from its signed control plane, kept in its own row.</summary>
    public const string Instructions = "licence-instructions";

    /// <summary>
    /// The rows a whole-store backup excludes: <see cref="Licence"/>, <see cref="Clock"/> and
    /// <see cref="CheckIn"/> describe this copy's own standing rather than the site's records, and have
    /// no business riding back in over another copy with its own.
    /// </summary>
    public static IReadOnlyList<string> NotInABackup { get; } =
        [Licence, Clock, CheckIn];
}

/// <summary>
/// A licence store held in memory, for tests that never mean to reach the database.
/// </summary>
public sealed class InMemoryLicenceStore : ILicenceStore
{
    /// <summary>
    /// Ordinal keys match row names exactly, so two names differing only in case are two rows.
    /// </summary>
    private readonly Dictionary<string, string> _rows = new(StringComparer.Ordinal);
    /// <summary>
    /// Every row read and write takes this lock. The delegate-backed answers below do not.
    /// </summary>
    private readonly Lock _gate = new();

    /// <summary>
    /// This is returned as is by HighestOwnSequence, with no rows involved.
    /// </summary>
    public long OwnSequence { get; set; }

    /// <summary>What <see cref="NewestOwnEntryAbove"/> answers. Null means none of this copy's entries
    /// are above the sequence.</summary>
    public System.Func<long, DateTimeOffset?> OwnEntries { get; set; } = _ => null;

    /// <inheritdoc cref="ILicenceStore.NewestOwnEntryBefore"/>
    public System.Func<DateTimeOffset, DateTimeOffset?> OwnEntriesBefore { get; set; } = _ => null;

    /// <inheritdoc cref="ILicenceStore.CurrentKeyWroteNewestOwnEntry"/>
    /// <remarks>Defaults to true; a test that means to exercise that signal sets it.</remarks>
    public bool KeyWroteOwnEntries { get; set; } = true;

    public string? ReadLicenceRow(string key)
    {
        lock (_gate)
        {
            return _rows.TryGetValue(key, out var value) ? value : null;
        }
    }

    public void WriteLicenceRow(string key, string? value)
    {
        lock (_gate)
        {
            // Writing null deletes the row, so a later read returns null, just as a row that was
            // never written does.
            if (value is null)
            {
                _rows.Remove(key);
            }
            else
            {
                _rows[key] = value;
            }
        }
    }

    /// <inheritdoc cref="ILicenceStore.HighestOwnSequence"/>
    public long HighestOwnSequence() => OwnSequence;

    /// <summary>
    /// The answer comes only from the test-supplied delegate. The stored rows play no part in it.
    /// </summary>
    public DateTimeOffset? NewestOwnEntryAbove(long sequence) => OwnEntries(sequence);

    public DateTimeOffset? NewestOwnEntryBefore(DateTimeOffset before) => OwnEntriesBefore(before);

    public bool CurrentKeyWroteNewestOwnEntry() => KeyWroteOwnEntries;
}
