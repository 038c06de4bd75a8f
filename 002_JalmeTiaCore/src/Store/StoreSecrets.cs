using JalmeTia.Core.Backup;
using JalmeTia.Core.Email;

namespace JalmeTia.Core.Store;

/// <summary>
/// The secrets a company's settings keep — a backup destination's token or a mail
/// password, each a value sealed so it opens only for the account that sealed it.
/// <para>
/// A flow that carries a whole file to another account reseals first, moving each
/// value to whoever it is going to.
/// </para>
/// </summary>
public static class StoreSecrets
{
    /// <summary>every value still sealed in a company's settings.</summary>
    public static IEnumerable<string> Sealed(StoreSettings settings)
    {
        // Blank or missing tokens and passwords are skipped, so a destination or account with
        // nothing sealed adds nothing to the list.
        ArgumentNullException.ThrowIfNull(settings);
        foreach (BackupDestinationSettings destination in settings.Backup.Destinations)
            if (destination.SealedToken is { Length: > 0 } token)
                yield return token;
        // Backup tokens come out first and mail passwords after them, each in the order the
        // settings list them.
        foreach (MailAccount account in settings.Email.Accounts)
            if (account.SealedPassword is { Length: > 0 } password)
                yield return password;
    }

    /// <summary>
    /// a copy of a company's settings with each sealed value that needs it sealed again —
    /// the values are picked by <paramref name="needs"/> and resealed through
    /// <paramref name="reseal"/>; one it cannot reseal is kept as it was.
    /// Nothing resealed means the same settings back.
    /// </summary>
    public static StoreSettings Reseal(StoreSettings settings, Func<string, bool> needs, Func<string, string?> reseal, out int count)
    {
        // All three arguments are checked before any value is touched, so a null never leaves a
        // settings copy half resealed.
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(needs);
        ArgumentNullException.ThrowIfNull(reseal);
        int n = 0;
        string? Value(string? value)
        {
            // A blank or missing value is passed through unchanged and never reaches needs or
            // reseal.
            if (value is not { Length: > 0 }) return value;
            string sealed_ = value;
            if (!needs(sealed_)) return value;
            string? reset = reseal(sealed_);
            // A null from reseal keeps the old sealed value and is not counted, so count holds
            // only the values that really changed.
            if (reset is null) return value;
            n++;
            return reset;
        }
        // ToList runs Value over every destination and account now, so n is final before count is
        // set from it.
        List<BackupDestinationSettings> destinations = settings.Backup.Destinations
            .Select(d => d with { SealedToken = Value(d.SealedToken) }).ToList();
        List<MailAccount> accounts = settings.Email.Accounts
            .Select(a => a with { SealedPassword = Value(a.SealedPassword) }).ToList();
        count = n;
        // With nothing resealed the very same instance comes back, letting a caller compare by
        // reference to tell nothing changed.
        return n == 0 ? settings
            : settings with
            {
                Backup = settings.Backup with { Destinations = destinations },
                Email = settings.Email with { Accounts = accounts }
            };
    }
}
