/*
 * Holds one lease per record key, compared ordinally so case matters, with the holding register,
 * user and start time, plus a Connected flag that starts true; changes are announced through
 * Changed.
 */
namespace JalmeTia.ViewModels.Sync;

using System;
using System.Collections.Generic;

// Who holds which record, shared by every register in the one process.
public sealed class LeaseTable
{
    readonly Dictionary<string, (int Register, string User, DateTimeOffset Since)> _held;
    bool _connected;

    public LeaseTable(params int[] registers)
    {
        _held = new Dictionary<string, (int Register, string User, DateTimeOffset Since)>(StringComparer.Ordinal);
        _connected = true;
        Registers = registers;
    }

    public IReadOnlyList<int> Registers { get; }

    public bool Connected
    {
        get => _connected;
        // Raises Changed on every assignment, even when the value is unchanged.
        set
        {
            _connected = value;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? Changed;

    public (int Register, string User, DateTimeOffset Since)? Of(string recordKey)
    {
        if (!_held.TryGetValue(recordKey, out var held))
        {
            return null;
        }

        return held;
    }

    public void Set(string recordKey, int register, string user, DateTimeOffset since)
    {
        // Replaces any existing lease for the key and always raises Changed.
        _held[recordKey] = (register, user, since);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear(string recordKey)
    {
        // Changed fires only when a lease was actually removed, so clearing an unheld key is
        // silent.
        if (_held.Remove(recordKey))
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
