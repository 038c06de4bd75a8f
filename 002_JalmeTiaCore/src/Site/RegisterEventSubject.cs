using System.Text.Json.Serialization;
using JalmeTia.Core.Security;

namespace JalmeTia.Core.Site;

/// <summary>One register, as a line of the register-event file names it.</summary>
/// <remarks>
/// A register is named by its station, its given name if any, and its public key.
/// </remarks>
public sealed record RegisterEventSubject(int Station, string? Name, string PublicKey)
{
    /// <summary>
    /// The subject of a register, as the register lists it.
    /// </summary>
    /// <remarks>
    /// Its name, only where this register was given one other than the default, and its
    /// current key, else its last.
    /// </remarks>
    public static RegisterEventSubject Of(RegisterRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // A subject must carry a public key, so a register with none cannot be named.
        if (record.Keys.Count == 0)
        {
            throw new ArgumentException($"Register {record.Station} has no key to name it by.", nameof(record));
        }
        // A default name is left out so the label does not repeat the station's default; a given
        // name is trimmed.
        var name = RegisterRecord.IsDefaultName(record.Name) ? null : record.Name.Trim();
        // The current key when there is one, else the last in the list.
        var key = record.Current ?? record.Keys[^1];
        return new RegisterEventSubject(record.Station, name, key.PublicKey);
    }

    /// <summary>The register's name as a shop reads it: its station's default, with its given name after it if it has one.</summary>
    [JsonIgnore]
    public string Label => Name is null
        ? RegisterRecord.DefaultName(Station)
        : RegisterRecord.DefaultName(Station) + " (" + Name + ")";

    /// <summary>Its label.</summary>
    public override string ToString() => Label;
}
