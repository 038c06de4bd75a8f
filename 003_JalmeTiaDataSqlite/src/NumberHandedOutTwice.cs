using System.Collections.Generic;
using System.Globalization;

namespace JalmeTia.Data.Sqlite;

/// <summary>A register number claimed by more than one computer, and the computer it was kept for.</summary>
public sealed record NumberHandedOutTwice(int Station, IReadOnlyList<string> Computers, string Kept)
{
    /// <summary>
    /// The text uses the invariant culture, so the register number is formatted the same on every
    /// machine.
    /// </summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture,
            $"Register {Station}: {string.Join(", ", Computers)} (kept for {Kept})");
}
