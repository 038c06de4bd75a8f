using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace JalmeTia.Core.Security;

/// <summary>
/// The mark a wrapped key carries, so that copying the key to another computer
/// and letting the same file account open data is refused rather than served.
///
/// The mark is derived from an identity the wrapping itself names (the
/// computer's name for the development wrapper, the machine's own id for
/// Windows). It is appended AFTER the key is wrapped and is not part of what
/// the wrapping protects: remove it and the key opens as it always did, so an
/// old wrapped key reads unchanged.
///
/// The mark is not a session token and is not derived from the logged-in
/// user: it names a COMPUTER.
/// </summary>
public static class KeyHome
{
    public const string Separator = "|on:";

    public const int MarkLength = 16;

    /// <summary>
    /// A mark no computer can have: it is what turns a stray wrap into one
    /// that nothing opens. It is only ever used on data that must not be
    /// serveable.
    /// </summary>
    public const string Elsewhere = "0000000000000000";

    public static string Stamp(string record, string computer)
    {
        ArgumentNullException.ThrowIfNull(record);
        // A malformed or null mark is dropped silently and the record is stored unstamped, never
        // stamped with something Record would not read back.
        if (!IsMark(computer))
            return record;
        // Stamp then Record round-trips: "abc" with mark m is stored as "abc|on:m" and splits back
        // to "abc" and m.
        return record + Separator + computer;
    }

    /// <summary>
    /// Splits a stored record into the record itself and the mark it was made
    /// on, if any. A record with no mark comes back with a null mark.
    /// </summary>
    public static string Record(string stored, out string? computer)
    {
        ArgumentNullException.ThrowIfNull(stored);
        var at = stored.LastIndexOf(Separator, StringComparison.Ordinal);
        // Only a well-formed mark after the last separator is split off; a record that merely
        // contains the separator text comes back whole with a null mark.
        if (at >= 0 && IsMark(stored[(at + Separator.Length)..]))
        {
            computer = stored[(at + Separator.Length)..];
            return stored[..at];
        }
        computer = null;
        return stored;
    }

    public static string MarkOf(string identity)
    {
        // An empty identity would give every such computer the same mark, so it is refused.
        ArgumentException.ThrowIfNullOrEmpty(identity);
        // The first 16 of SHA-256's 64 lower-case hex characters, which is exactly what IsMark
        // accepts, so every mark made here can be stamped.
        return Convert.ToHexStringLower(
                SHA256.HashData(Encoding.UTF8.GetBytes("computer mark v1\n" + identity)))[..MarkLength];
    }

    // Not the computer's NAME and not its IP address: both change, and either
    // would make a copied-off data file unreadable after a small change made
    // by hand. MachineGuid is the id Windows gave the machine and has nothing
    // else to do; reading it under HKEY_LOCAL_MACHINE takes no more privilege
    // than the register had already.
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static string? OfThisWindows()
    {
        try
        {
            // The 64-bit view is asked for explicitly so a 32-bit process reads the same
            // MachineGuid as a 64-bit one and both derive one mark.
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key, a non-string value or an empty string all give null.
            return key?.GetValue("MachineGuid") is string guid && guid.Length > 0
                ? MarkOf(guid)
                : null;
        }
        catch (Exception e) when (e is System.Security.SecurityException
                                  or UnauthorizedAccessException
                                  or IOException)
        {
            // An unreadable id gives null rather than throwing, so a caller must be ready to have
            // no mark.
            return null;
        }
    }

    private static bool IsMark(string mark)
        => mark is not null
           && mark.Length == MarkLength
           && mark.All(char.IsAsciiHexDigitLower);
}

/// <summary>
/// The key was there but this computer could not open it now (the DPAPI wrap
/// refused). It is named and carried because without it the register could
/// only tell the person that something went wrong, which is not an answer the
/// person can act on. It is an exception rather than a null value because a
/// null is what "not activated" is.
/// </summary>
public sealed class KeyNotOpenedException : InvalidOperationException
{
    /// <summary>What is said, and is true, when the company key refuses now.</summary>
    public const string RegisterKey
        = "This register's own key could not be opened on this computer just now, so nothing new can be recorded. Nothing was changed. Close the program and start it again; if it still says this, restart the computer.";

    /// <summary>What is said, and is true, when the shop's key refuses now.</summary>
    public const string CompanyKey
        = "The key to the shop's private data could not be opened on this computer just now, so this was not saved. No new key was made. Try again in a moment; if it still says this, close the program and restart the computer.";

    // A constant message, so an existing caller's words do not change.
    public KeyNotOpenedException()
        : base(RegisterKey)
    {
    }

    public KeyNotOpenedException(string message) : base(message) { }

    public KeyNotOpenedException(string message, Exception inner) : base(message, inner) { }
}
