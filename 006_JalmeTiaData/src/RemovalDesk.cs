using System.Globalization;
using JalmeTia.Core.Security;
using JalmeTia.Core.Site;

namespace JalmeTia.Data;

/// <summary>
/// Whether this register has been taken out of use, read from the removal's own
/// store and told again when it changes. A removal is kept for good: nothing here undoes one.
/// </summary>
public sealed class RemovalDesk
{
    private readonly IRemovalStore _store;
    private readonly Func<DateTimeOffset> _now;
    private readonly Action<string>? _record;
    private readonly Lock _gate = new();
    private RegisterRemoval? _current;

    /// <param name="record">Where a removal first learned here is written down (the security file).</param>
    public RemovalDesk(IRemovalStore store, Func<DateTimeOffset> now, Action<string>? record = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(now);
        _store = store;
        _now = now;
        _record = record;
        _current = store.Read();
    }

    /// <summary>The removal that holds this register, or null while it is in use.</summary>
    public RegisterRemoval? Current
    {
        get { using (_gate.EnterScope()) return _current; }
    }

    /// <summary>True once this register has been taken out of use.</summary>
    public bool IsReadOnly => Current is not null;

    /// <summary>Fires when <see cref="Current"/> changes.</summary>
    public event EventHandler? Changed;

    /// <summary>Reads the store again, and says so when what it holds changed.</summary>
    public void Refresh()
    {
        var read = _store.Read();
        RegisterRemoval? was;
        using (_gate.EnterScope())
        {
            was = _current;
            _current = read;
        }
        if (read == was) return;
        if (read is not null && was is null)
            _record?.Invoke(string.Create(CultureInfo.InvariantCulture,
                $"This register learned at {_now():yyyy-MM-dd HH:mm:ss zzz} that it was taken out of use: {read.Describe()}"));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The site answered a signed call saying this register's key was withdrawn: the
    /// removal is kept, and the desk reads it back.</summary>
    public void RemovedBySite(SiteRevocation revocation)
    {
        ArgumentNullException.ThrowIfNull(revocation);
        _store.Write(RegisterRemoval.BySite(revocation));
        Refresh();
    }
}
