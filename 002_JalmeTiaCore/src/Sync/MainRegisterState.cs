namespace JalmeTia.Core.Sync;

/// <summary>
/// What a register remembers about the main-register election.
/// <list type="bullet">
/// <item>A register that has just started claims nothing and listens.</item>
/// <item>After the takeover wait, a register that has heard no other claimant announces that it is the main register.</item>
/// </list>
/// </summary>
/// <param name="ThisRegister">This PC's register number.</param>
/// <param name="ListeningSince">When this register started listening. The takeover wait is counted from then at the earliest.</param>
/// <param name="ClaimsMain"><see langword="true"/> while this register claims the main-register role.</param>
/// <param name="Term">The term this register claims the role under, <c>0</c> while it claims nothing.</param>
/// <param name="HighestTerm">The highest term heard from another register or claimed by this one.</param>
/// <param name="LastClaimHeard">When the newest main-register heartbeat from another register was heard, or <see langword="null"/> when none was ever heard.</param>
public sealed record MainRegisterState(
    int ThisRegister, DateTimeOffset ListeningSince, bool ClaimsMain = false, long Term = default, long HighestTerm = default, DateTimeOffset? LastClaimHeard = null)
{
    /// <summary>The listening state a register has before it has heard anything.</summary>
    public static MainRegisterState Starting(int thisRegister, DateTimeOffset listeningSince)
    {
        // Register numbers start at 1, and the election ignores heartbeats from register numbers
        // below 1, so a register numbered 0 could never be told apart from those ignored peers.
        ArgumentOutOfRangeException.ThrowIfLessThan(thisRegister, 1);
        // A new register starts with no claim, term 0 and no heard claim, so its takeover wait is
        // counted from listeningSince alone.
        return new MainRegisterState(thisRegister, listeningSince, HighestTerm: 0, LastClaimHeard: null);
    }

    /// <summary>The term this register sends in its heartbeat: the claimed term while it claims the role, otherwise the highest term it knows.</summary>
    public long HeartbeatTerm => ClaimsMain ? Term : HighestTerm;
}
