using JalmeTia.Core.Sync;

namespace JalmeTia.Sync;

/// <summary>
/// Two registers that reach each other over the network and recognise each other over the network can still refuse to trade. LinkStanding describes, for each peer,
/// which of those two things stopped happening - or that nothing did.
/// </summary>
/// <remarks>
/// Pulled is set when a pull went through and cleared on a new connection. Stop is the current reason we decided not to.
/// </remarks>
internal sealed record LinkStanding(bool Pulled, PullStop Stop, string? StopWhy, Miss Missed, string? MissedWhy)
{
	public static readonly LinkStanding Fresh = new(false, PullStop.None, null, Miss.None, null);

	/// <summary>
	/// Only Pulled resets on a new connection; a standing stop or miss survives reconnecting,
	/// because reaching the peer again does not undo why trading stopped.
	/// </summary>
	public LinkStanding Connected() => this with { Pulled = false };

	/// <summary>
	/// A pull that went through clears the stop but not the misses, which clear only through
	/// Answered.
	/// </summary>
	public LinkStanding WentThrough() => this with { Pulled = true, Stop = PullStop.None, StopWhy = null };

	// The last stop of an attempt always names itself; None would erase an earlier, unrelated stop by accident.
	public LinkStanding Stopped(PullStop kind, string why)
	{
		if (kind == PullStop.None)
		{
			throw new ArgumentOutOfRangeException(nameof(kind), "A stop names its cause.");
		}

		return this with { Stop = kind, StopWhy = why };
	}

	/// <summary>
	/// The registers talked - an answer arrived, even a refusal. A refused stop clears with that; any other stop is a reason that is still true.
	/// </summary>
	public LinkStanding WordsPassed() =>
		Stop != PullStop.Refused ? this : this with { Stop = PullStop.None, StopWhy = null };

	/// <summary>
	/// Misses accumulate as flags, but only the latest reason text is kept, so MissedWhy describes
	/// the newest miss, not all of them.
	/// </summary>
	public LinkStanding MissedOne(Miss kind, string why) => this with { Missed = Missed | kind, MissedWhy = why };

	public LinkStanding Answered(Miss kinds)
	{
		// Example: Missed holding two flags, answered for one, leaves the other, and MissedWhy
		// stays as it was until no flag is left.
		var left = Missed & ~kinds;
		return this with { Missed = left, MissedWhy = left == Miss.None ? null : MissedWhy };
	}

	/// <summary>What is actually holding this link up - or null if nothing is, for what is written down, not for whether the link feels healthy.</summary>
	public string? NotSyncing => Stop != PullStop.None ? StopWhy : Missed != Miss.None ? MissedWhy : null;

	/// <summary>
	/// Of the stops, only these three hold pushes back as well as pulls.
	/// </summary>
	public bool StopsPushes => Stop is PullStop.NoTrust or PullStop.Refused or PullStop.NamedStranger;

	/// <summary>A link that went through and has nothing stopping or missing in it.</summary>
	public bool Holdable => Pulled && Stop == PullStop.None && Missed == Miss.None;

	/// <summary>A link can be forgotten as long as nothing currently standing in it is wrong. The picture (Pulled) can still be showing at this moment without making the link broken.</summary>
	public bool Forgettable => Stop == PullStop.None && Missed == Miss.None;
}

/// <summary>
/// The in-process home of one peer's standing - what the sync tick writes and the screens read.
/// </summary>
internal sealed class LinkStandingBox
{
	private LinkStanding _value = LinkStanding.Fresh;

	public LinkStanding Value => Volatile.Read(ref _value);

	public (LinkStanding Before, LinkStanding After) Move(Func<LinkStanding, LinkStanding> step)
	{
		ArgumentNullException.ThrowIfNull(step);
		LinkStanding before, after;
		do
		{
			// Lock-free update: step may run more than once if another writer gets in first, so it
			// must be a pure function of its argument.
			before = Volatile.Read(ref _value);
			after = step(before);
		}
		while (!ReferenceEquals(Interlocked.CompareExchange(ref _value, after, before), before));
		return (before, after);
	}
}
