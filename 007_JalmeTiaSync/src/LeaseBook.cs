using JalmeTia.Sync.Protocol;
using JalmeTia.Sync.Transport;

namespace JalmeTia.Sync;

/// <summary>
/// Who is editing what. Lives on the main register, where there is one place to ask - so two registers cannot each believe they have the only copy.
/// </summary>
/// <remarks>
/// Asking and answering are two different things on purpose. Taking a lock on a record you are told is busy must never come back as a FAILED SEND - a dead phone and an
/// edit in progress are not the same problem, one fixes itself and the other does not.
///
/// Every operation on one record waits for the one before it, so two registers opening the same record the same second get one lock and one refusal, never two locks.
///
/// There is no force. A lock cannot be taken away from the register holding it by a button on somebody else's screen - the holder is not always watching it - and what
/// forcing it would overwrite is exactly the thing the lock exists to protect.
/// </remarks>
public sealed class LeaseBook
{
	private readonly System.Threading.Lock _gate = new();
	private readonly Dictionary<string, EditLease> _leases = new(StringComparer.Ordinal);

	/// <summary>Changed whenever the set of locks does - somebody taking, keeping, releasing or losing one - so the screen showing them can say so at once rather than on its next poll.</summary>
	public event EventHandler? Changed;

	public LeaseBook() { }

	/// <summary>A lock, if somebody holds it and their clock has not run out.</summary>
	public EditLease? HolderOf(string recordKey, DateTimeOffset now)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(recordKey);
		using (_gate.EnterScope())
			return _leases.TryGetValue(recordKey, out var lease) && now - lease.RenewedAt <= Expiry ? lease : null;
	}

	/// <summary>Every lock still alive - what the screen showing who is working where puts up for the people in it.</summary>
	public IReadOnlyList<EditLease> Alive(DateTimeOffset now)
	{
		using (_gate.EnterScope())
			return [.. _leases.Values.Where(l => now - l.RenewedAt <= Expiry).OrderBy(l => l.RecordKey, StringComparer.Ordinal)];
	}

	/// <summary>
	/// Takes, keeps, gives up or - main register, on the one that settles the shift - breaks.
	///
	/// Only takes and keeps are refusals this class knows how to make. A give-up always answers yes, because there is nothing to argue about in somebody saying they are
	/// done - and a break always answers yes, because it is only ever asked not to wait for a register that is no longer there.
	/// </summary>
	public LeaseReply Apply(string action, string recordKey, string user, int register, DateTimeOffset since, DateTimeOffset now)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(action);
		ArgumentException.ThrowIfNullOrWhiteSpace(recordKey);
		ArgumentNullException.ThrowIfNull(user);

		LeaseReply reply;
		using (_gate.EnterScope())
		{
			// An expired lock counts as absent here even though it still sits in the dictionary,
			// so a take after 30 seconds of silence succeeds and simply overwrites it.
			var current = _leases.TryGetValue(recordKey, out var found) && now - found.RenewedAt <= Expiry ? found : null;
			switch (action)
			{
				case "take":
					// The same user on the same register taking again is a re-take, not a
					// conflict, so reopening the record after a crash of the screen does not lock
					// its own owner out.
					if (current is null || current.Register == register && string.Equals(current.User, user, StringComparison.Ordinal))
					{
						// A re-take keeps the original Since, so the refusal line others see still
						// shows when the editing began, not the latest take.
						_leases[recordKey] = new EditLease(recordKey, user, register, current?.Since ?? since, now);
						reply = new LeaseReply(true);
					}
					else
						reply = new LeaseReply(false, current.User, current.Register, current.Since);
					break;
				case "keep" when current is not null && current.Register == register &&
					string.Equals(current.User, user, StringComparison.Ordinal):
					// Since is what the refusal line quotes back at somebody else, so it must not move on every keep.
					_leases[recordKey] = current with { RenewedAt = now };
					reply = new LeaseReply(true);
					break;
				// Reached only when the keep guard failed: the lock expired, was released, or
				// belongs to someone else. A null holder in the reply means nobody holds it, and
				// the register has lost the lock rather than been refused by a person.
				case "keep":
					reply = new LeaseReply(false, current?.User, current?.Register, current?.Since);
					break;
				case "release":
					// Release matches on register alone, not user, and answers yes even when
					// nothing was removed, so a repeated or late release is harmless.
					if (current is not null && current.Register == register)
						_leases.Remove(recordKey);
					reply = new LeaseReply(true);
					break;
				case "break":
					// Break removes whoever holds the record, with no holder check.
					_leases.Remove(recordKey);
					reply = new LeaseReply(true);
					break;
				default:
					// An unknown action throws while the gate is still held, so Changed is not
					// raised for it.
					throw new PeerRefusalException("A lease is taken, kept, released or broken - not \"" + action + "\".");
			}
		}

		// Raised outside the gate so a handler that reads HolderOf or Alive cannot deadlock; it
		// also fires for refusals, when nothing changed.
		Changed?.Invoke(this, EventArgs.Empty);
		return reply;
	}

	/// <inheritdoc cref="Apply"/>
	internal LeaseReply Handle(LeaseBody body, int fromRegister, DateTimeOffset now)
	{
		ArgumentNullException.ThrowIfNull(body);
		return Apply(body.Action, body.RecordKey, body.User, fromRegister, body.Since, now);
	}

	/// <summary>
	/// Drops every lock a register was holding - called when its phone is switched off and the shift goes back to waiting, because it is not going to come back and say it is done.
	/// </summary>
	public void Drop(int register)
	{
		using (_gate.EnterScope())
		{
			// Keys are copied to a list first because removing from the dictionary while
			// enumerating it would throw.
			var held = _leases.Where(kv => kv.Value.Register == register).Select(kv => kv.Key).ToList();
			foreach (var key in held)
				_leases.Remove(key);
		}

		// Fires even when the register held nothing.
		Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// How long a lock lives without being renewed. Short enough that it is not an hour the moment a register is switched off.
	/// </summary>
	public static readonly TimeSpan Expiry = TimeSpan.FromSeconds(30);

	/// <summary>How often a register that is editing asks the main one to say so again. A third of Expiry, so one lost send does not cost the lock.</summary>
	public static readonly TimeSpan KeepAliveEvery = TimeSpan.FromSeconds(10);
}
