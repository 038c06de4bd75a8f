using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace JalmeTia.Core.Security;

/// <summary>
/// How one user's screen looks, kept per user.
/// </summary>
public sealed record UserDisplay(string UserId, int TextSizePercent, string Theme, bool HighContrast, bool StrongFocus, string Sounds, string Font, bool BoldText);

public interface IUserDisplayRepository
{
    /// <summary>How this user's screen should look, or null if they have not said.</summary>
    UserDisplay? For(string userId);

    /// <summary>
    /// How this user's screen should look AND which version of it this is (null if they have never saved one), read
    /// together: the version is what a later <see cref="Save(UserDisplay,Guid?)"/> checks the table still holds.
    /// </summary>
    (UserDisplay? Display, Guid? Version) Loaded(string userId);

    /// <summary>
    /// Records this user's own choice, overwriting whatever was there. For wiring that has nothing on screen to
    /// survive a save the other register made meanwhile; wiring that HAS the screen uses
    /// <see cref="Save(UserDisplay,Guid?)"/> and says what it was showing.
    /// </summary>
    void Save(UserDisplay display);

    /// <summary>
    /// Records this user's own choice and returns the version it is now. <paramref name="loaded"/> is the version read
    /// with <see cref="Loaded"/> when this screen's choices were set, <c>null</c> if there was none: anything already
    /// there since then (said on the other register, and not yet pulled onto this one) means it is NOT overwritten, it
    /// is refused as <see cref="UserDisplayChangedMeanwhileException"/> so the screen shows what is actually saved
    /// (<see cref="Loaded"/> again) rather than what it asked for.
    /// </summary>
    Guid Save(UserDisplay display, Guid? loaded) => Save(display, loaded, null);

    /// <summary>
    /// Records this user's own choice against what the open screen was <paramref name="shown"/> when the choices were
    /// set. The check is "still what this screen started from", not "the latest version this register has seen":
    /// otherwise a save that no screen is showing would refuse every save that followed it forever, with nobody able
    /// to do anything about it.
    /// </summary>
    Guid Save(UserDisplay display, Guid? loaded, UserDisplay? shown);
}

/// <summary>
/// A save was refused because these display settings changed after the screen showed them (on this register or the
/// other), so saving now would silently throw that other change away.
/// </summary>
public sealed class UserDisplayChangedMeanwhileException : InvalidOperationException
{
    public UserDisplayChangedMeanwhileException()
        : base("These display settings were changed after this register showed them (on this register or the "
            + "other), so nothing was saved over them. They are shown as they are now: make the change again if it "
            + "is still wanted.")
    { }
}

/// <summary>
/// Holds one display and its version per user, only in this process's memory.
/// </summary>
public sealed class InMemoryUserDisplayRepository : IUserDisplayRepository
{
    private readonly Lock _gate = new();
    private readonly Dictionary<string, (UserDisplay display, Guid version)> _all = new(StringComparer.Ordinal);

    /// <summary>How many real changes were saved. A save setting the same choice changes nothing and is not counted.</summary>
    public int Writes { get; private set; }

    public UserDisplay? For(string userId)
    {
        using (_gate.EnterScope())
        {
            // The ordinal dictionary makes user ids case-sensitive: two ids differing only in case
            // are two users.
            return _all.TryGetValue(userId, out (UserDisplay, Guid) entry) ? entry.Item1 : null;
        }
    }

    public (UserDisplay? Display, Guid? Version) Loaded(string userId)
    {
        using (_gate.EnterScope())
        {
            return _all.TryGetValue(userId, out (UserDisplay, Guid) entry) ? (entry.Item1, entry.Item2) : (null, null);
        }
    }

    public void Save(UserDisplay display) => Write(display, check: false, loaded: null);

    public Guid Save(UserDisplay display, Guid? loaded) => Write(display, check: true, loaded);

    public Guid Save(UserDisplay display, Guid? loaded, UserDisplay? shown) => Write(display, check: true, loaded);

    /// <summary>
    /// Every read and write goes through one lock, so the look-up, the check and the replace happen
    /// as one step with no save from the other register slipping in between.
    /// </summary>
    private Guid Write(UserDisplay display, bool check, Guid? loaded)
    {
        ArgumentNullException.ThrowIfNull(display);
        ArgumentException.ThrowIfNullOrWhiteSpace(display.UserId);
        using (_gate.EnterScope())
        {
            bool had = _all.TryGetValue(display.UserId, out (UserDisplay, Guid) current);
            // A save of exactly the choice already held returns its version before the version
            // check, so it is never refused even when the screen's version is stale, and it
            // neither makes a new version nor counts as a write.
            if (had && current.Item1 == display)
            {
                return current.Item2;
            }

            // With no row yet, the only version that passes is null. With a row, the caller must
            // name its current version: any newer save on either register makes them differ and
            // refuses this one.
            if (check && loaded != (had ? current.Item2 : default(Guid?)))
            {
                throw new UserDisplayChangedMeanwhileException();
            }

            // Each real change gets a fresh version, so a version read earlier can never match
            // again after a change, even if the same choices are later set back.
            Guid next = Guid.CreateVersion7();
            _all[display.UserId] = (display, next);
            Writes++;
            return next;
        }
    }
}
