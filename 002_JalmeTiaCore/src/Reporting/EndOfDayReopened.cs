using System.Globalization;
using System.Text.Json.Serialization;
using JalmeTia.Core.DealerAccounts;

namespace JalmeTia.Core.Reporting;

public sealed record HeldThrough(int Register, long Through)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<long>? Also { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<long>? Except { get; init; }

    /// <summary>Whether <paramref name="seq"/> is one of this range's sales.</summary>
    public bool Holds(long seq) => (Also?.Contains(seq) == true || seq <= Through) && Except?.Contains(seq) != true;

    /// <summary>
    /// Equality compares Also and Except by content, treating null the same as an empty list, so
    /// two ranges rebuilt from the book match the ones written.
    /// </summary>
    public bool Equals(HeldThrough? other) =>
        other is not null &&
        Register == other.Register &&
        Through == other.Through &&
        (Also ?? []).SequenceEqual(other.Also ?? []) &&
        (Except ?? []).SequenceEqual(other.Except ?? []);

    /// <summary>
    /// Only Register and Through are hashed, which keeps equal ranges hashing alike whatever their
    /// lists hold.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Register, Through);
}

/// <param name="Day">The day being reopened.</param>
public sealed record EndOfDayReopened(
    Guid Id,
    DateOnly Day,
    string? CashierId,
    string Name,
    string Reason,
    int Register,
    string StationName,
    DateTimeOffset At)
{
    /// <summary>The shortest reason the card accepts.</summary>
    public const int MinimumReasonLength = 3;

    /// <summary>
    /// Each entry names a register and the sales the reopening covers there; when null it is left
    /// out of the book.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<HeldThrough>? Covers { get; init; }

    /// <summary>
    /// The admin pin was entered on the card. Omitted from the book when it is not said.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AdminPinEntered { get; init; }

    /// <summary>
    /// A reopening rebuilt from what the book says has no order.
    /// </summary>
    [JsonIgnore]
    public EntryOrder? Order { get; init; }

    /// <summary>
    /// Order is left out of equality, so a reopening read back from the book, which has no order,
    /// still equals the one recorded.
    /// </summary>
    public bool Equals(EndOfDayReopened? other) =>
        other is not null &&
        Id == other.Id &&
        Day == other.Day &&
        CashierId == other.CashierId &&
        Name == other.Name &&
        Reason == other.Reason &&
        Register == other.Register &&
        StationName == other.StationName &&
        At == other.At &&
        (Covers ?? []).SequenceEqual(other.Covers ?? []) &&
        AdminPinEntered == other.AdminPinEntered;

    /// <summary>
    /// Hashes a subset of the compared fields; records that are equal always agree on these.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, Day, Name, Register, At);

    /// <summary>
    /// Who reopened what, when and why, in one line.
    /// </summary>
    public string Describe() =>
        string.Create(CultureInfo.InvariantCulture,
            $"{Name} reopened {Day:ddd d MMM yyyy} at {At.ToLocalTime():h:mm tt} on {StationName}: {Reason}");

    /// <summary>
    /// What should stop the manager opening the record, in plain words - or <c>null</c> when they
    /// may.
    /// </summary>
    public static string? Problem(DateOnly day, DayLocks locks, string reason)
    {
        ArgumentNullException.ThrowIfNull(locks);
        // The lock check comes before the reason check, so an unlocked day reports that first
        // whatever the reason.
        if (!locks.IsLocked(day))
            return string.Create(CultureInfo.InvariantCulture,
                $"{day:ddd d MMM yyyy} is not locked: there is nothing to reopen.");

        // Trimming first means a reason padded with spaces must still have three real characters,
        // so "  ok " is refused.
        return string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < MinimumReasonLength
            ? "Say why - the reason is kept with the reopening, in the activity log."
            : null;
    }
}
