namespace JalmeTia.Sync.Protocol;

/// <summary>What the owner of a sale's write permission says when a device asks.</summary>
/// <remarks>
/// <see cref="Granted"/> and <see cref="HeldOn"/> are the single-sale hold, which every version speaks.
/// Only an owner that carries the takeover rule also keeps a high water and answers with
/// <see cref="Generation"/> and, on a take, the high waters of the devices it heard from within the
/// hold out: those are the <see cref="HighWaters"/> the taker needs to publish its declaration.
/// <para/>
/// The older fields are not weakened to carry the new ones: the existing fields keep their
/// meaning, and an older peer that reads a reply only ever reads those.
/// </remarks>
/// <param name="Granted">Whether the sale was given to the asker.</param>
/// <param name="HeldOn">The station that holds it instead, when it was not.</param>
public sealed record HoldReply(bool Granted, int? HeldOn = null)
{
    /// <summary>The answering device's own count of the records the taken sale produced.</summary>
    /// <remarks>
    /// Only with a take, and only from a device that counts: it is what lets the taker tell, from the
    /// other population, that the sale has been taken <em>into</em> rather than only <em>over</em>.
    /// </remarks>
    public long? HighWater { get; init; }

    /// <summary>Each device the answering owner has heard from since the hold began, by its number, with the count it said.</summary>
    /// <remarks>
    /// Sent only on a take, and only by a device that keeps a high water and speaks this version.
    /// The taker forwards these to every device it still remotely reaches: an older peer never
    /// sees them, and never asks for one.
    /// </remarks>
    public Dictionary<int, long>? HighWaters { get; init; }

    /// <summary>Which takeover is in force for this sale, where the answering device keeps one.</summary>
    /// <remarks>
    /// Absent from an owner that carries no takeover rule.
    /// </remarks>
    public int? Generation { get; init; }
}
