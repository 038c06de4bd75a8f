using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalmeTia.Core.Sync;

/// <summary>
/// The rollback flag: the <b>only</b> thing that authorises a register to wind its books back to
/// a point in the past.
/// </summary>
/// <param name="Generation">
/// The flag's generation: <c>0</c> is an ordinary flag; <c>1</c> means this one comes from a
/// different session.
/// </param>
public sealed record RestoreFlag(
    int Generation,
    /// <summary>A different session for EVERY flag - the same parked flag adopted twice is refused.</summary>
    string Nonce,
    /// <summary>Where and in what version.</summary>
    BackupInfo Backup,
    /// <summary>Audit: whose key signed it.</summary>
    int IssuedBy,
    /// <summary>Audit: the raw issuer key.</summary>
    string IssuerKey,
    DateTimeOffset IssuedAt,
    /// <summary>Audit: the administrator who approved THIS adoption once, at an adopting register.</summary>
    string AdminId,
    string AdminName,
    /// <summary>Key = invoice number, value = next sale number. Absent invoice numbers use these floors.</summary>
    IReadOnlyDictionary<int, int> InvoiceFloors,
    /// <summary>Cheque ids past the register's frontier, renumbered into the gap and reported.</summary>
    IReadOnlyList<long> ChecksSetAside)
{
    /// <summary>The flag an ending register bars itself with - its successor carries a real one.</summary>
    public const string NoRollBack = "none";

    /// <summary>
    /// Which flag this one follows - <c>null</c> for one that stands alone. For a chained flag it is the
    /// previous flag on the register's chain and is part of what is signed.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Ends { get; init; }

    /// <summary>Further flags whose register this one may take over from, besides <see cref="Ends"/>.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Settles { get; init; }

    /// <summary>Is this flag's chain unbroken onto the flag <paramref name="flag"/>?</summary>
    public bool FollowsOn(string flag) =>
        Ends is null || string.Equals(Ends, flag, StringComparison.Ordinal) || (Settles?.Contains(flag, StringComparer.Ordinal) ?? false);

    /// <summary>
    /// Canonical JSON over every field, with every map and list sorted. The flag is a canonical string - so
    /// exactly what one register signed is recoverable, and a register that did not sign a field
    /// cannot be told a different value applies.
    /// </summary>
    public string SignedContent()
    {
        // A sorted clone - IReadOnlyDictionary has no portable SortedDictionary constructor, and
        // serializing the custom dictionary class would surprise every future reader.
        var flag = this with
        {
            Backup = Backup with { Point = new SortedDictionary<int, long>(Backup.Point.ToDictionary(p => p.Key, p => p.Value)) },
            InvoiceFloors = new SortedDictionary<int, int>(InvoiceFloors.ToDictionary(f => f.Key, f => f.Value)),
            ChecksSetAside = ChecksSetAside.Order().ToList(),
            Settles = Settles is null
                ? null
                : Settles.Order(StringComparer.Ordinal).ToList()
        };
        // The maps and lists are sorted in the clone above, so the same flag always serialises to
        // the same string. Changing a field's name, type or order changes these bytes, and
        // signatures over the old text would no longer match.
        return JsonSerializer.Serialize(flag, Canonical);
    }

    /// <summary>
    /// Web defaults write camelCase property names. Any change to these options changes the signed
    /// content, so flags signed before the change stop verifying. The options are shared and must
    /// not be changed after first use.
    /// </summary>
    private static readonly JsonSerializerOptions Canonical = new(JsonSerializerDefaults.Web);
}

/// <summary>
/// A signed flag together with its countersignature - the only form in which the rollback is
/// honoured.
/// </summary>
public sealed record SignedRestoreFlag(
    RestoreFlag Flag,
    /// <summary>The registering server's signature over <see cref="RestoreFlag.SignedContent"/>.</summary>
    string RegisterSignature,
    /// <summary>The adopting-side administrator's countersignature over the register's.</summary>
    string AdminApproval);
