using System.Globalization;
using System.Text.Json.Serialization;
using JalmeTia.Core.DealerAccounts;

namespace JalmeTia.Core.Reporting;

/// <summary>
/// A cashier's End of Day, taken, on one day.
/// </summary>
public sealed record EndOfDayTaken(
    Guid Id,
    DateOnly Day,
    string? CashierId,
    string Name,
    int Register,
    string StationName,
    DateTimeOffset TakenAt)
{
    /// <summary>
    /// Nothing in this record enforces this limit on Name.
    /// </summary>
    public const int MaxNameLength = 40;

    /// <summary>
    /// Whether this one locks the till. A close that doesn't lock is a record on the
    /// sheet only.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Locks { get; init; }

    /// <summary>
    /// The registers whose entries this lock holds, and how far. Null is the whole
    /// day, up to the moment it was taken.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<HeldThrough>? Covers { get; init; }

    /// <summary>
    /// The close this one replaces, if any.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? Replaces { get; init; }

    /// <summary>
    /// Where it was taken on the file.
    /// </summary>
    [JsonIgnore]
    public EntryOrder? Order { get; init; }

    /// <summary>
    /// Order is left out of equality. Covers is compared item by item, and a null Covers counts as
    /// equal to an empty one.
    /// </summary>
    public bool Equals(EndOfDayTaken? other)
        => other is not null
           && Id == other.Id && Day == other.Day && CashierId == other.CashierId && Name == other.Name
           && Register == other.Register && StationName == other.StationName && TakenAt == other.TakenAt
           && Locks == other.Locks && Replaces == other.Replaces
           && (Covers ?? Array.Empty<HeldThrough>()).SequenceEqual(other.Covers ?? Array.Empty<HeldThrough>());

    /// <summary>
    /// This uses only fields that Equals also compares, so equal records always hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, Day, Name, Register, TakenAt, Locks);

    /// <summary>The sheet line for this lock.</summary>
    public string Describe()
        => string.Create(CultureInfo.InvariantCulture,
            $"{Name}'s End of Day for {Day:ddd d MMM yyyy}, taken {TakenAt.ToLocalTime():h:mm tt} on {StationName}");
}
