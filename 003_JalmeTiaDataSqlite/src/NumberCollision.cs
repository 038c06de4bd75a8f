using System.Globalization;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// A different key arriving under a register number that already has one: two computers
/// using one number. Each computer is named by its pairing code.
/// </summary>
/// <param name="Station">The register number both use.</param>
/// <param name="Kept">The computer the register list holds for the number after the entries were applied.</param>
/// <param name="Other">The other computer.</param>
public sealed record NumberCollision(int Station, string Kept, string Other)
{
    public string Describe() => string.Create(CultureInfo.InvariantCulture,
        $"Register {Station} is used by two computers, {Kept} and {Other}: the list keeps {Kept}. Give the other computer a number of its own.");
}
