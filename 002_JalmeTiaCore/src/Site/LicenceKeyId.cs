namespace JalmeTia.Core.Site;

using System.Text.RegularExpressions;
using JalmeTia.Core.Security;

/// <summary>
/// The key id a licence names: the leading characters of a register key's
/// fingerprint.
/// </summary>
public static partial class LicenceKeyId
{
    /// <summary>How many leading characters name a key to licences.</summary>
    public const int Length = 16;

    /// <summary>
    /// The key id a register key's fingerprint names: its first
    /// <see cref="Length"/> characters. Empty when the key has no fingerprint.
    /// </summary>
    public static string Of(string? taggedPublicKey)
    {
        // A null key is passed on as an empty one, so only the fingerprint decides the result and
        // nothing here throws on null.
        string fingerprint =
            new RegisterIdentity(1, taggedPublicKey ?? string.Empty)
                .Fingerprint;
        // Any non-empty fingerprint is assumed to have at least Length characters; the range would
        // throw on a shorter one. An empty fingerprint gives an empty id, which IsWellFormed
        // rejects.
        return fingerprint.Length == 0 ? string.Empty : fingerprint[..Length];
    }

    /// <summary>Is this a well-formed key id — <see cref="Length"/> lower-case hex characters.</summary>
    public static bool IsWellFormed(string? id) => id is not null && Pattern().IsMatch(id);

    /// <summary>
    /// The 16 here must stay equal to Length. \z is used instead of $, because $ would also match
    /// before a trailing newline, and "id\n" would pass as well-formed.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{16}\\z")]
    private static partial Regex Pattern();
}
