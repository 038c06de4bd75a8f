using JalmeTia.Core.Sync;

namespace JalmeTia.Sync;

/// <summary>
/// One lock on one record, and who holds it. Another register that picks the record to edit is refused - it never gets a screen to type into and then be told -
/// and sees the holder's name instead.
/// </summary>
/// <remarks>
/// These are HELD IN MEMORY, on the main register and nowhere else. They are not journalled nor replicated - a lock nobody is keeping is not one somebody can still
/// be in the middle of using. If the main register is turned off, every lock goes with it, and the registers that were editing are free to ask again.
///
/// They expire, so a lock cannot outlive the conversation that made it: a register that takes a record and is then switched off cannot leave it held for ever.
/// Lifetimes are deliberately short.
/// </remarks>
public sealed record EditLease(string RecordKey, string User, int Register, DateTimeOffset Since, DateTimeOffset RenewedAt)
{
	/// <summary>One line for a refusal: who has it, on which register, and since when.</summary>
	public string Describe() => $"Being edited on Register {Register} by {User} since {RegisterRole.Time(Since)}";
}
