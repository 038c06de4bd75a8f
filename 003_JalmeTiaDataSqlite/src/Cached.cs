namespace JalmeTia.Data.Sqlite;

/// <summary>
/// A value loaded from the database and kept until the database's stamp moves
/// on; the next read after that loads it again.
/// </summary>
internal sealed class Cached<T>(PosDatabase db, Func<T> load)
{
    private readonly Lock _gate = new();
    private (long, long)? _stamp;
    private T _value = default!;

    public T Value
    {
        get
        {
            // The stamp is read before taking the lock, so a load that races a write can only
            // store an older stamp and reload on the next read, never keep new data under an old
            // stamp.
            var stamp = db.Stamp();
            lock (_gate)
            {
                if (_stamp != stamp)
                {
                    _value = load();
                    _stamp = stamp;
                }
                return _value;
            }
        }
    }
}
