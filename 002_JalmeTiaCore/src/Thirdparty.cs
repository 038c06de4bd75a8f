namespace JalmeTia.Core;

/// <summary>
/// One component this program incorporates, distributes or links that carries an
/// obligation: its name, version, licence, copyright, what it is used for and the
/// NuGet packages it covers.
/// </summary>
public sealed record ThirdPartyComponent(
    string Name,
    string? Version,
    string Licence,
    string Copyright,
    string UsedFor,
    System.Collections.Generic.IReadOnlyList<string> Packages)
{
    /// <summary>The row's name, version and licence as "Name x.y.z - Licence", for the status line.</summary>
    ///
    /// <param name="version">Used when the row has no version of its own.</param>
    public string Line(string? version = null) => $"{Name} {Version ?? version}".TrimEnd() + $" - {Licence}";

    /// <summary>True when the row's package list names this NuGet package id.</summary>
    public bool Covers(string package)
    {
        System.ArgumentNullException.ThrowIfNull(package);

        foreach (string covered in Packages)
        {
            // Only the first asterisk is treated as a wildcard. Any later asterisk must appear
            // literally in the package id.
            int star = covered.IndexOf('*', System.StringComparison.Ordinal);

            // An entry with no asterisk covers exactly one package. An entry with an
            // asterisk covers every package sharing its fixed prefix and suffix.
            string prefix = star < 0 ? covered : covered[..star];
            // With no asterisk the suffix is empty and only the exact comparison below applies.
            string suffix = star < 0 ? "" : covered[(star + 1)..];

            // Ids compare ignoring case, like NuGet ids. The length test stops prefix and suffix
            // from sharing characters: "runtime.*.runtime.native.System.IO.Ports" matches
            // "runtime.win-x64.runtime.native.System.IO.Ports", and the asterisk may also stand
            // for an empty segment.
            if (star < 0
                ? string.Equals(covered, package, System.StringComparison.OrdinalIgnoreCase)
                : package.Length >= prefix.Length + suffix.Length
                    && package.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase)
                    && package.EndsWith(suffix, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // A row with an empty Packages list, such as the runtime, SQLite or the font, never covers
        // any package.
        return false;
    }
}

/// <summary>
/// The table of components the third-party notices file names.
/// </summary>
public static class ThirdPartyComponents
{
    /// <summary>The name of the third-party notices file.</summary>
    public const string NoticesFile = "THIRD-PARTY-NOTICES.txt";

    /// <remarks>
    /// No package row — the runtime is not a NuGet package.
    /// </remarks>
    public static ThirdPartyComponent Runtime { get; } = new(
        ".NET runtime and Windows Desktop (WPF, with its Fluent theme)",
        null,
        "MIT",
        "Copyright (c) .NET Foundation and Contributors",
        "the runtime the program is built on, and its windows",
        []);

    /// <returns>Every component the notices file must name, runtime first.</returns>
    public static System.Collections.Generic.IReadOnlyList<ThirdPartyComponent> All { get; } =
    [
        Runtime,

        new ThirdPartyComponent(
            "Microsoft.Data.Sqlite",
            "10.0.12",
            "MIT",
            "Copyright (c) .NET Foundation and Contributors",
            "the register's database",
            ["Microsoft.Data.Sqlite", "Microsoft.Data.Sqlite.Core"]),

        new ThirdPartyComponent(
            "SQLitePCLRaw",
            "2.1.12",
            "Apache-2.0",
            "Copyright 2014-2024 SourceGear, LLC",
            "SQLite itself, built as e_sqlite3",
            [
                "SQLitePCLRaw.bundle_e_sqlite3",
                "SQLitePCLRaw.core",
                "SQLitePCLRaw.lib.e_sqlite3",
                "SQLitePCLRaw.provider.e_sqlite3",
            ]),

        new ThirdPartyComponent(
            "SQLite",
            null,
            "Public domain",
            "The SQLite authors have dedicated SQLite to the public domain",
            "the database engine, inside e_sqlite3",
            []),

        new ThirdPartyComponent(
            "MailKit",
            "4.18.1",
            "MIT",
            "Copyright (c) .NET Foundation and Contributors",
            "sending email",
            ["MailKit"]),

        new ThirdPartyComponent(
            "MimeKit",
            "4.18.1",
            "MIT",
            "Copyright (c) .NET Foundation and Contributors",
            "the email's message format",
            ["MimeKit"]),

        new ThirdPartyComponent(
            "Bouncy Castle Cryptography",
            "2.7.0",
            "MIT",
            "Copyright (c) 2000-2026 The Legion of the Bouncy Castle Inc.",
            "cryptography for MailKit",
            ["BouncyCastle.Cryptography"]),

        new ThirdPartyComponent(
            "Konscious.Security.Cryptography.Argon2",
            "1.3.1",
            "MIT",
            "Copyright (c) 2024 Keef Aragon",
            "keys from passwords (Argon2)",
            ["Konscious.Security.Cryptography.Argon2"]),

        new ThirdPartyComponent(
            "Konscious.Security.Cryptography.Blake2",
            "1.1.1",
            "MIT",
            "Copyright (c) 2024 Keef Aragon",
            "the hash under Argon2",
            ["Konscious.Security.Cryptography.Blake2"]),

        new ThirdPartyComponent(
            "CommunityToolkit.Mvvm",
            "8.4.2",
            "MIT",
            "Copyright (c) .NET Foundation and Contributors",
            "the screens' commands and properties",
            ["CommunityToolkit.Mvvm"]),

        new ThirdPartyComponent(
            "System.IO.Ports",
            "10.0.12",
            "MIT",
            "Copyright (c) .NET Foundation and Contributors",
            "receipt printers and drawers on a serial port",
            ["System.IO.Ports", "runtime.native.System.IO.Ports", "runtime.*.runtime.native.System.IO.Ports"]),

        new ThirdPartyComponent(
            "System.Security.Cryptography.ProtectedData",
            "10.0.12",
            "MIT",
            "Copyright (c) .NET Foundation and Contributors",
            "sealing keys to this computer (DPAPI)",
            ["System.Security.Cryptography.ProtectedData"]),

        new ThirdPartyComponent(
            "System.Security.Cryptography.Pkcs",
            "10.0.13",
            "MIT",
            "Copyright (c) .NET Foundation and Contributors",
            "signed email, for MailKit",
            ["System.Security.Cryptography.Pkcs"]),

        new ThirdPartyComponent(
            "Atkinson Hyperlegible (font)",
            "1.006",
            "SIL Open Font License 1.1",
            "Copyright 2020 Braille Institute of America, Inc.",
            "the low-vision font in Display and accessibility",
            []),

        new ThirdPartyComponent(
            "QRCoder",
            "1.8.1",
            "MIT",
            "Copyright © 2013-2025 Raffael Herrmann. Copyright © 2024-2025 Shane Krueger.",
            "the QR code on the pairing screen (the approve page's address, for a phone)",
            ["QRCoder"])
    ];
}
