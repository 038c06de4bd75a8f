using System;

namespace JalmeTia.Core.Sync;

/// <summary>
/// What one register has contributed to this shop's history, and how current
/// it is — the detail a shop manager reaches from the owner view.
/// </summary>
public sealed record RegisterProgress(
    int Register,
    long HighWater,
    DateTimeOffset? LastEntryAt,
    DateTimeOffset? CaughtUpAt,
    DateTimeOffset? LastHeard)
{
    /// <summary>
    /// "As of": that entry's own stamp, or that confirmation's stamp — the
    /// later when both exist; <c>null</c> when this register never made an
    /// entry or reported as caught up.
    /// </summary>
    public DateTimeOffset? Through
    {
        get
        {
            DateTimeOffset? entry = LastEntryAt;
            DateTimeOffset? caughtUp = CaughtUpAt;
            if (entry != null && caughtUp != null)
            {
                // When both stamps are equal the confirmation's stamp is returned, which is the
                // same instant.
                return entry.Value > caughtUp.Value ? entry : caughtUp;
            }

            // With only one stamp present that one is the answer; with neither, the result is
            // null.
            return entry ?? caughtUp;
        }
    }
}
