using System.Globalization;
using System.Security.Cryptography;

namespace JalmeTia.Core.Security;

/// <summary>
/// A stored PIN: one guess costs the guesser <see cref="Iterations"/> rounds of PBKDF2-SHA-256, with its own salt.
/// </summary>
public sealed record PinHash(int Iterations, byte[] Salt, byte[] Hash)
{
    private const string Scheme = "pbkdf2-sha256";

    public string Format() => FormattableString.Invariant(
        $"{Scheme}${Iterations}${Convert.ToBase64String(Salt)}${Convert.ToBase64String(Hash)}");

    public static PinHash Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Base64 never contains '$', so splitting on it yields exactly the scheme, iterations,
        // salt and hash that Format wrote.
        var parts = text.Split('$');
        if (parts.Length != 4 || parts[0] != Scheme
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var iterations)
            || iterations < PinHasher.MinimumIterations)
            throw new FormatException("Not a stored PIN.");
        // Bad Base64 throws FormatException from here as well, so a damaged record always surfaces
        // as FormatException.
        var salt = Convert.FromBase64String(parts[2]);
        var hash = Convert.FromBase64String(parts[3]);
        return salt.Length >= 16 && hash.Length == PinHasher.HashBytes
            ? new PinHash(iterations, salt, hash)
            : throw new FormatException("Not a stored PIN.");
    }

    /// <summary>
    /// Kept to the type name so salt and hash bytes are not written out when the record is logged
    /// or interpolated.
    /// </summary>
    public override string ToString() => "PinHash";
}

/// <summary>
/// A PIN is 4 to 8 digits, and the same digit over and over or a run of digits in order is refused. This is only
/// the floor under the slow hash.
/// </summary>
public static class PinRules
{
    public const int MinLength = 4;
    public const int MaxLength = 8;

    /// <returns>Null when the PIN is acceptable, otherwise why it is not.</returns>
    public static string? Problem(ReadOnlySpan<char> pin)
    {
        if (pin.Length is < MinLength or > MaxLength) return $"A PIN is {MinLength} to {MaxLength} digits.";
        foreach (var c in pin)
            if (c is < '0' or > '9') return "A PIN is digits only.";

        var allSame = true;
        var ascending = true;
        var descending = true;
        // Each flag starts true and any break clears it; 1111 sets allSame, 1234 ascending, 9876
        // descending, while 1357 or 0987 keeps all three false and passes.
        for (var i = 1; i < pin.Length; i++)
        {
            allSame &= pin[i] == pin[0];
            // Digits compare as chars, and consecutive digit chars differ by one, so '4' follows
            // '3' exactly as 4 follows 3.
            ascending &= pin[i] == pin[i - 1] + 1;
            descending &= pin[i] == pin[i - 1] - 1;
        }
        return allSame ? "Not the same digit over and over - pick a PIN that is harder to guess."
            : ascending || descending ? "Not a run of digits in order, up or down - pick a PIN that is harder to guess."
            : null;
    }
}

public static class PinHasher
{
    public const int DefaultIterations = 600_000;
    public const int MinimumIterations = 1000;
    public const int HashBytes = 32;
    private const int SaltBytes = 16;

    public static PinHash Hash(ReadOnlySpan<char> pin, int iterations = DefaultIterations)
    {
        // Same floor Parse enforces, so every hash this writes can be read back.
        ArgumentOutOfRangeException.ThrowIfLessThan(iterations, MinimumIterations);
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        return new PinHash(iterations, salt, Derive(pin, salt, iterations));
    }

    public static bool Verify(ReadOnlySpan<char> pin, PinHash stored)
    {
        ArgumentNullException.ThrowIfNull(stored);
        var derived = Derive(pin, stored.Salt, stored.Iterations);
        // FixedTimeEquals takes the same time wherever the bytes differ, and returns false for a
        // length mismatch; the derived copy is wiped whichever way this returns.
        try { return CryptographicOperations.FixedTimeEquals(derived, stored.Hash); }
        finally { CryptographicOperations.ZeroMemory(derived); }
    }

    private static byte[] Derive(ReadOnlySpan<char> pin, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(pin, salt, iterations, HashAlgorithmName.SHA256, HashBytes);
}

/// <summary>
/// Who a PIN prompt is for, for the admin's dialog. "An unnamed prompt" is what is shown for a prompt without a name.
/// </summary>
public static class PinPrompt
{
    public const string SignIn = "sign-in";
    public const string Settings = "the admin PIN for Settings";
    public const string Unlock = "the admin PIN to unlock the register";
    public const string UserChange = "the admin PIN to approve a change to a user (Settings > Security)";
    /// <summary>The lock screen, Ctrl+L: the cashier's own PIN unlocks the register, and the admin's is accepted
    /// as the override.</summary>
    public const string SessionUnlock = "the cashier's PIN on the lock screen (Ctrl+L)";
    public const string SessionUnlockAdmin = "the admin PIN on the lock screen (Ctrl+L), the admin override";
    public const string KeyGone = "the admin PIN to carry on as a new register (its key could not be opened)";
    public const string Unnamed = "an unnamed prompt";

    /// <summary>The admin's prompt for one protected action: the dialog names what the PIN allows.</summary>
    public static string AdminFor(Permission permission) => "the admin PIN for " + SecuritySettings.Describe(permission);
}
