namespace JalmeTia.Core.Security;

/// <summary>
/// What every permission needs, decided before anyone is asked for anything: a permission that
/// always needs an administrator asks for the admin PIN first, then the cashier door, then whether
/// the admin PIN stands between this operation and the person who wants it.
/// </summary>
public static class AccessPolicy
{
    /// <summary>
    /// <paramref name="cashierSignedIn"/> is whether a cashier is signed in on this register.
    /// </summary>
    public static AccessDecision Decide(Permission permission, SecuritySettings settings, bool adminPinSet, bool cashierSignedIn, string? storeProblem, bool terminalLocked = false)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // A locked register rings nothing and does no station work until the admin PIN is
        // entered again -- every permission, including the ones read off "nobody signed in":
        // in station mode (cash logins off) there is no cashier signed in ever, so without this
        // the gate would stop locking the moment logins are turned off.
        if (terminalLocked)
        {
            return AccessDecision.Denied("This register is locked. Only the admin PIN unlocks it.");
        }

        // First: refusals that mean there is no business to ring a sale for, regardless of who
        // asks.
        if (storeProblem is not null)
        {
            return AccessDecision.Denied(storeProblem);
        }

        // The description is built once here for both admin PIN messages below; Describe falls
        // back to the enum name for a permission it does not list.
        var describe = SecuritySettings.Describe(permission);

        // A permission outside the store's choices always asks for the admin PIN; with no admin
        // PIN set there is nobody to ask, so it is refused -- except Checkout, which goes ahead.
        if (!SecuritySettings.Choosable.Contains(permission))
        {
            // Checkout is the one non-choosable permission that goes ahead with no PIN set, so a
            // new register can still ring sales before anyone sets one.
            return !adminPinSet
                ? (permission == Permission.Checkout
                    ? AccessDecision.Allowed
                    : AccessDecision.Denied($"{describe} needs the admin PIN, and none is set on this register. Set one in Settings (F12), Security."))
                : AccessDecision.NeedsAdminPin($"{describe} needs the admin PIN.");
        }

        // Then the cashier door: someone has to be signed in to do a cashier's work, whatever it
        // needs after this.
        if (settings is { CashierLogins: true } && !cashierSignedIn)
        {
            // This check comes after the non-choosable branch, so an always-admin permission asks
            // for the PIN even when nobody is signed in.
            return AccessDecision.Denied("Nobody is signed in. Sign in first (Enter, on the sign-in screen).");
        }

        // A choosable permission asks for the admin PIN only when the store chose that and a PIN
        // is set.
        if (!(settings.AdminPinNeededFor(permission) && adminPinSet))
        {
            // A store that chose the PIN for a permission but has none set gets it allowed, not
            // refused, unlike the non-choosable case above.
            return AccessDecision.Allowed;
        }

        return AccessDecision.NeedsAdminPin($"{describe} needs the admin PIN.");
    }
}
