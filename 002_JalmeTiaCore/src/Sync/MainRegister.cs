namespace JalmeTia.Core.Sync;

/// <summary>The election rule as pure functions: what the heard heartbeats say about leadership, and what this register should now claim.</summary>
public static class MainRegister
{
    /// <summary>A register that has heard no other claimant for this long announces itself.</summary>
    public static readonly TimeSpan TakeoverAfter = TimeSpan.FromMinutes(5);

    /// <summary>The highest term a heartbeat may carry.</summary>
    public const long MaxTerm = int.MaxValue;

    /// <summary>How far above the highest term already seen a heard term may be and still be believed.</summary>
    public const long MaxTermJump = 1000;

    /// <summary>Whether a heartbeat's term is believable: not negative, not above <see cref="MaxTerm"/>, and not more than
    /// <see cref="MaxTermJump"/> above the highest term seen so far.</summary>
    public static bool Believable(PeerHeartbeat heartbeat, long highestSeen)
    {
        // The term is checked against the highest term seen so far. This stops one far-off term
        // from lifting every later claim out of reach, because each new claim steps one above the
        // highest term.
        ArgumentNullException.ThrowIfNull(heartbeat);
        var term = heartbeat.Term;
        // With highestSeen 0 there is no jump limit, so a fresh register believes any term from 0
        // to MaxTerm. With highestSeen 7, the highest term it believes is 1007.
        return term >= 0 && term <= MaxTerm && !(highestSeen > 0 && heartbeat.Term > highestSeen + MaxTermJump);
    }

    /// <summary>
    /// Whether a claim with this term and register number beats another claim: the higher term wins, and on equal terms
    /// the lower register number wins.
    /// </summary>
    public static bool Beats(long term, int register, long otherTerm, int otherRegister)
        => term == otherTerm ? register < otherRegister : term > otherTerm;

    /// <summary>
    /// Advances this register's election state with the heartbeats heard.
    /// <para>
    /// A register that claims the role gives it up when a live claim that beats it is heard, or when it may no longer lead.
    /// A register that claims nothing takes the role when no live claim is heard and either the takeover wait has run out
    /// or it is the shop's only register; it then claims a term one above the highest term known.
    /// </para>
    /// </summary>
    public static (MainRegisterState State, RegisterRole Role) Step(
        MainRegisterState state, IEnumerable<PeerHeartbeat> heard, DateTimeOffset now, TimeSpan? window = null, Func<int, bool>? mayLead = null, bool onlyRegister = false)
    {
        // heard may be enumerated more than once below (others is built once, but mayLead is
        // called per item), so pass a repeatable sequence.
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(heard);
        var wait = window ?? TakeoverAfter;
        var me = state.ThisRegister;
        var eligible = mayLead ?? (static _ => true);
        // The newest heartbeat of every other eligible register; an unbelievable term counts as no claim.
        var others = heard
            .Where(h => h.Register >= 1 && h.Register != me && eligible(h.Register))
            .GroupBy(h => h.Register)
            .Select(g => g.MaxBy(h => h.HeardAt)!)
            .Select(h => Believable(h, state.HighestTerm) ? h : h with { ClaimsMain = false, Term = 0 })
            .ToList();
        // Catch up to the highest term heard before any decision, so a new claim steps above it.
        var highest = Math.Max(state.HighestTerm, others.Select(h => h.Term).DefaultIfEmpty(0L).Max());
        // The newest claimed heartbeat heard from another register, kept even after that heartbeat has expired.
        var lastClaim = others.Where(h => h.ClaimsMain).Select(h => (DateTimeOffset?)h.HeardAt).Append(state.LastClaimHeard).Max();
        // A claim counts as live only while now is before HeardAt plus the wait. The best live
        // claim is the one with the highest term, and on equal terms the lowest register number,
        // matching Beats.
        var claimant = others
            .Where(h => h.ClaimsMain && now < h.HeardAt + wait)
            .OrderByDescending(h => h.Term)
            .ThenBy(h => h.Register)
            .FirstOrDefault();

        // A register that already claims the role keeps its term. It does not step its term up on
        // every tick.
        var holdsRole = state.ClaimsMain;
        var term = state.Term;
        if (holdsRole)
        {
            // Beaten by a live claim, or no longer allowed to lead — relinquish.
            if (claimant is not null && Beats(claimant.Term, claimant.Register, term, me)
                || !eligible(me))
                holdsRole = false;
        }

        // The wait restarts at every heartbeat heard from a lower-numbered register. So while
        // lower numbers are alive, the lowest of them times out first and takes over, and the
        // others do not race it.
        var takesOverAt = TakesOverAt(state.ListeningSince, lastClaim, others, me, wait);
        // Take over only while no live claim is heard, once the wait has run out or when this is the only register.
        if (!holdsRole && claimant is null && (now >= takesOverAt || onlyRegister) && eligible(me))
        {
            holdsRole = true;
            // The term is clamped so that it never exceeds MaxTerm. At highest = MaxTerm, the new
            // term is MaxTerm again rather than overflowing.
            term = Math.Min(highest, MaxTerm - 1) + 1;
        }

        // A register that gives the role up or never held it stores term 0. HighestTerm still
        // keeps the term it held, so a later claim steps above it.
        var nextState = state with
        {
            ClaimsMain = holdsRole,
            Term = holdsRole ? term : 0,
            HighestTerm = Math.Max(highest, holdsRole ? term : 0L),
            LastClaimHeard = lastClaim,
        };
        // Main is null only when this register holds nothing and no live claim is heard. The
        // screen text relies on this to show the takeover time.
        var role = holdsRole
            ? new RegisterRole(me, me, null, null, term) { OnlyRegister = onlyRegister }
            : new RegisterRole(me, claimant?.Register, claimant?.HeardAt, takesOverAt, claimant?.Term ?? 0);
        return (nextState, role);
    }

    /// <summary>
    /// When a register that hears no live claim takes the lead itself: the takeover wait after the latest of when it started listening,
    /// the last claimed heartbeat heard, and the newest heartbeat from any register with a lower number.
    /// </summary>
    private static DateTimeOffset TakesOverAt(
        DateTimeOffset listeningSince, DateTimeOffset? lastClaim, IEnumerable<PeerHeartbeat> others, int me, TimeSpan wait)
        => others.Where(h => h.Register < me).Select(h => h.HeardAt).Append(listeningSince).Append(lastClaim ?? listeningSince).Max() + wait;
}
