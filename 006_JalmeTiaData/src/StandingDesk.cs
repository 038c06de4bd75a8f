using JalmeTia.Core.Security;
using JalmeTia.Core.Site;

namespace JalmeTia.Data;

/// <summary>
/// The desk's standing: what is from the mall (ADR 0225, ADR 0277) and what it holds itself
/// (ADR 0224), under one flag. Every path that writes asks this one thing, so a register that has
/// not been struck off the mall's list and holds its licence is never refused.
/// </summary>
public sealed class StandingDesk
{
    /// <summary>
    /// Both desks are required: a missing one throws here rather than leave the standing half
    /// known.
    /// </summary>
    public StandingDesk(RemovalDesk removal, LicenceDesk licence)
    {
        ArgumentNullException.ThrowIfNull(removal);
        ArgumentNullException.ThrowIfNull(licence);
        Removal = removal;
        Licence = licence;
        // Both desks announce on their own schedule, so the UI that asks the standing on
        // every press (it is a computed member) is woken by either.
        removal.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        // Handlers are never removed, so the desks keep this instance alive for as long as they
        // live.
        licence.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A register that has nothing to read a mall's standing from: the given removal desk and a
    /// licence that is not held, over the supplied clock.
    /// </summary>
    public static StandingDesk Demonstration(RemovalDesk removal, Func<DateTimeOffset> now)
        => new(removal, LicenceDesk.NotHeld(now));

    /// <summary>The mall proxy's desk (ADR 0225): what is struck off it.</summary>
    public RemovalDesk Removal { get; }

    /// <summary>The per-register licence desk (ADR 0224): what this register has been held to.</summary>
    public LicenceDesk Licence { get; }

    /// <summary>
    /// What holds the desk in one key: the mall's removal first, else the register's own licence (ADR 0277).
    /// </summary>
    public ViewerCause? Current
        => Removal.Current is { } removal ? ViewerCause.Of(removal) : Licence.Latched;

    /// <summary>What holds the desk for new work (ADR 0279): the mall's own removal first, else the licence's answer for new work.</summary>
    public ViewerCause? ForNewWork
        => Removal.Current is { } removal ? ViewerCause.Of(removal) : Licence.ForNewWork;

    /// <summary>
    /// Read-only whenever Current names a cause, so a mall removal holds the desk even if the
    /// licence is fine. ForNewWork can hold new work while this is still false.
    /// </summary>
    public bool IsReadOnly => Current is not null;

    /// <summary>The mall's <em>removed</em>, and not the register's own <em>ended</em>: what choosing how to save tells them apart by (ADR 0277).</summary>
    public bool IsRemoved => Removal.IsReadOnly;

    /// <summary>
    /// Wakes a screen that reads <see cref="Current" />: fires when either desk changes state, so a
    /// screen already open learns of it without having to be asked again. Subscribers re-read
    /// whatever they hold.
    /// </summary>
    /// <remarks>
    /// Raised on the thread of whichever desk changed. A subscriber that draws must marshal itself
    /// to its own screen.
    /// </remarks>
    public event EventHandler? Changed;

    /// <summary>
    /// Reads both desks again.
    /// </summary>
    public void Refresh()
    {
        // The removal desk is refreshed first, the same order Current reads them in. Each may
        // raise Changed in turn, so a subscriber can be woken twice for one refresh.
        Removal.Refresh();
        // If the removal refresh throws, the licence is not refreshed.
        Licence.Refresh();
    }
}
