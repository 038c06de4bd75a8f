/*
 * Keeps an in-memory table of short-lived holds on string keys, each recorded with the register
 * that took it, a token, the time taken and an optional via tag. Apply takes or releases a batch
 * of keys under one lock: a take is granted only when no live hold held by another register or
 * token conflicts with any requested key. HolderOf and Alive read only holds no older than Expiry.
 * Drop removes a register's holds whatever their age. Changed is raised after the lock is
 * released, and only when the table actually changed.
 */
using JalmeTia.Data;
using JalmeTia.Sync.Protocol;
using JalmeTia.Sync.Transport;

namespace JalmeTia.Sync;

public sealed class HoldBook
{
    /// <summary>
    /// Upper bound on keys in one request; a request with 0 or more than 200 keys is refused before
    /// the lock is taken.
    /// </summary>
    public const int MaxKeys = 200;

    /// <summary>
    /// A hold taken at 10:00:00 is still live at exactly 10:00:05, because only an age greater than
    /// this counts as expired.
    /// </summary>
    public static readonly TimeSpan Expiry = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Via is an optional tag stored with the hold, which Drop(register, via) matches on.
    /// </summary>
    private sealed record Holder(int Register, string Token, DateTimeOffset TakenAt, string? Via);

    /// <summary>
    /// This single lock guards every read and write of _held.
    /// </summary>
    private readonly Lock @_gate = new();
    /// <summary>
    /// Expired entries stay in this table until the key is taken again, released or dropped;
    /// readers skip them by age.
    /// </summary>
    private readonly Dictionary<string, Holder> _held = new(StringComparer.Ordinal);

    public event EventHandler? Changed;

    public int? HolderOf(string key, DateTimeOffset now)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        using (_gate.EnterScope())
        {
            // An unknown key and an expired hold both give null.
            if (!_held.TryGetValue(key, out var h) || now - h.TakenAt > Expiry)
                return null;
            return h.Register;
        }
    }

    public IReadOnlyList<(string Key, int Register)> Alive(DateTimeOffset now)
    {
        using (_gate.EnterScope())
        {
            var take = new List<(string key, int register)>();
            // Returns a sorted snapshot of live holds only, so later changes to the table do not
            // alter the returned list.
            take.AddRange(_held
                .Where(kv => now - kv.Value.TakenAt <= Expiry)
                .Select(kv => (kv.Key, kv.Value.Register))
                .OrderBy(x => x.Key, StringComparer.Ordinal));

            return take.AsReadOnly();
        }
    }

    public HoldReply Apply(
        string action, IReadOnlyList<string> keys, int register, string token, DateTimeOffset now, string? via = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(action);
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentException.ThrowIfNullOrWhiteSpace(token);

        // A single blank key refuses the whole batch, and nothing is written.
        if (keys.Count == 0 || keys.Count > MaxKeys || keys.Any(string.IsNullOrWhiteSpace))
            throw new PeerRefusalException($"A hold names between 1 and {MaxKeys} keys.");

        var changed = false;
        using (@_gate.EnterScope())
        {
            // Matching is exact and case-sensitive, so "Take" falls to the default branch and is
            // refused.
            switch (action)
            {
                case "take":
                    // First check every key against the live holds of other registers and reject on any conflict.
                    // If nothing conflicts, write them all. Atomic — no half-committed hold
                    int? blocked = null;

                    foreach (var key in keys)
                    {
                        // Every stored hold is compared with every requested key. The
                        // HoldKeys.Conflict check decides overlap, so keys need not be equal to
                        // clash.
                        foreach (var (held, h) in _held)
                        {
                            if (now - h.TakenAt > Expiry ||
                                !JalmeTia.Data.Sqlite.HoldKeys.Conflict(held, key))
                                continue;
                            // A conflicting live hold with the same register and the same token
                            // does not block, which lets a requester renew its own hold. The same
                            // register with a different token does block.
                            if (h.Register != register || !string.Equals(h.Token, token, StringComparison.Ordinal))
                            {
                                blocked = h.Register;
                                break;
                            }
                        }

                        if (blocked is not null)
                            break;
                    }

                    // if a key conflicts with another register's hold, then block.
                    if (blocked is int reg)
                        return new HoldReply(false, reg);

                    // Writing happens only after all keys have passed. This overwrites existing
                    // entries and resets TakenAt to now, which extends an existing hold.
                    foreach (var key in keys)
                        _held[key] = new Holder(register, token, now, via);
                    // A renewal counts as a change too, so Changed fires on every granted take.
                    changed = true;
                    break;
                case "release":
                    // Releases keys the requester holds as long as the register and the token match.
                    // This shouldn't block like Take since it's checking whether the requester match
                    foreach (var key in keys)
                    {
                        // A key that is not held, or is held with another register or token, is
                        // skipped silently. The reply is still a success.
                        if (_held.TryGetValue(key, out var h) && h.Register == register &&
                            string.Equals(h.Token, token, StringComparison.Ordinal))
                        {
                            _held.Remove(key);
                            changed = true;
                        }
                    }

                    break;
                default:
                    // Thrown before anything in the table is modified, so an unknown action
                    // changes nothing.
                    throw new PeerRefusalException($"A hold is taken or released - not \"{action}\".");
            }
        }

        // Raised after the lock is released, so handlers do not run while holding it.
        if (changed)
            Changed?.Invoke(this, EventArgs.Empty);

        return new HoldReply(true, null);
    }

    /// <summary>
    /// The register comes from the caller's fromRegister argument, not from the body; action, keys
    /// and token come from the body.
    /// </summary>
    internal HoldReply Handle(HoldBody body, int fromRegister, DateTimeOffset now, string? via = null)
    {
        ArgumentNullException.ThrowIfNull(body);
        return Apply(body.Action, body.Keys, fromRegister, body.Token, now, via);
    }

    /// <summary>
    /// Removes every hold of the register, expired or not.
    /// </summary>
    public void Drop(int register)
        => DropWhere(h => h.Register == register);


    /// <summary>
    /// Only holds stored with this exact via are removed. Holds taken with a null via never match
    /// here.
    /// </summary>
    public void Drop(int register, string via)
        => DropWhere(h => h.Register == register && string.Equals(h.Via, via, StringComparison.Ordinal));

    private void DropWhere(Func<Holder, bool> which)
    {
        var changed = false;
        using (@_gate.EnterScope())
        {
            // The keys are copied to a list first, because removing entries while enumerating the
            // dictionary would throw.
            foreach (var key in _held.Where(kv => which(kv.Value)).Select(kv => kv.Key).ToList())
            {
                _held.Remove(key);
                changed = true;
            }
        }

        if (changed)
            Changed?.Invoke(this, EventArgs.Empty);
    }
}
