using JalmeTia.Core.Security;
using System.Text.Json.Serialization;

namespace JalmeTia.Core.Site;

/// <summary>
/// What a register's record looked like at one moment.
/// </summary>
/// <remarks>
/// For each register it holds the station, the name, whether it is out of use, whether it was
/// stolen, and the keys it has had with each one's history. The key itself stays in full.
/// </remarks>
public sealed record RegisterListSnapshot(
    DateTimeOffset At,
    int ActorStation,
    IReadOnlyList<RegisterSnapshot> Registers)
{
    /// <summary>
    /// Builds the snapshot from the list as it stands; every register and every key is copied into
    /// arrays, so later changes to the list do not show through.
    /// </summary>
    public static RegisterListSnapshot From(RegisterList list, int actorStation, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(list);

        return new RegisterListSnapshot(at, actorStation, list.Records
            .Select(r => new RegisterSnapshot(
                r.Station,
                RegisterRecord.IsDefaultName(r.Name) ? null : r.Name!.Trim(),
                r.IsRetired,
                r.Retired?.Stolen == true,
                r.Keys.Select(k => new RegisterKeySnapshot(
                        k.PublicKey, k.Revoked, k.RevokedAt, k.RevokedBy, k.RevokedWhy)).ToArray()))
            .ToArray());
    }

    /// <summary>How many masters, across all registers, are a matter of record rather than use.</summary>
    [JsonIgnore]
    public int RevokedKeys => Registers.Sum(r => r.Keys.Count(k => k.Revoked));
}

/// <summary>One register as its record stood: station, what it is called, and the keys it has had.</summary>
/// <remarks><paramref name="Name" /> is null where the record holds the built-in "Register {station}";
/// naming that back would be how a register ends up named Register 12 while another reads it as chosen.</remarks>
public sealed record RegisterSnapshot(
    int Station,
    string? Name,
    bool Retired,
    bool Stolen,
    IReadOnlyList<RegisterKeySnapshot> Keys);

/// <summary>One master on a record and what is known of it.</summary>
public sealed record RegisterKeySnapshot(
    string PublicKey,
    bool Revoked,
    DateTimeOffset? RevokedAt = null,
    string? RevokedBy = null,
    string? RevokedWhy = null);
