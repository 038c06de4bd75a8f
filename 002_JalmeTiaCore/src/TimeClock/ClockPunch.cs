using System.Text.Json.Serialization;
using JalmeTia.Core.Security;

namespace JalmeTia.Core.TimeClock;

/// <summary>
/// One clock-in, clock-out or break edge — a single timestamp on one person.
///
/// <para>Corrections never edit a punch. A record that is wrong is SUPERSEDED:
/// a new punch is added that names the one it corrects.</para>
/// </summary>
public sealed record ClockPunch(
    Guid Id,
    Guid PersonId,
    string PersonName,
    PunchDirection Direction,
    DateTimeOffset At,
    int Register,
    string RegisterName)
{
    /// <summary>How this punch came to be: at the clock, added in the office, or as a correction of another punch.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PunchSource Source { get; init; }

    /// <summary>The punch this one supersedes. Null for an original punch.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? Corrects { get; init; }

    /// <summary>Why an administrator put this record in.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; init; }

    /// <summary>
    /// The administrator this punch was made by, when it was added or corrected
    /// rather than punched at the clock by the person themselves.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Operator? By { get; init; }

    /// <summary>True when <see cref="By"/> signed the change in with their own PIN.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AdminPinEntered { get; init; }

    /// <summary>When this record was brought into a rollup; null until it has been.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? RecordedAt { get; init; }

    /// <summary>The edge this punch sits on: itself, or the one it corrects.</summary>
    [JsonIgnore]
    public Guid Line => Corrects ?? Id;

    /// <summary>True when someone other than the person themselves made this record.</summary>
    [JsonIgnore]
    public bool ByAdmin => Source != PunchSource.Clock;

    /// <summary>
    /// Why this punch cannot stand as part of the rollup, or null if it can.
    ///
    /// <para>A correction must name the punch it corrects, and only a correction
    /// may. A punch an administrator made must say why and who made it.</para>
    /// </summary>
    [JsonIgnore]
    public string? Problem
    {
        // Problem reports only the first failing rule; AdminPinEntered and RecordedAt are never
        // required here.
        get
        {
            // Removed is treated as a correction here: it must point at the punch it cancels, like
            // Changed does.
            if (Source is PunchSource.Changed or PunchSource.Removed && Corrects is null)
                return "A correction must name the punch it corrects.";
            // Clock and Added punches stand as originals, so naming another punch would make Line
            // point at some other edge.
            if (Source is PunchSource.Clock or PunchSource.Added && Corrects is not null)
                return "Only a correction names another punch.";
            // ByAdmin covers every source but Clock, so Added, Changed and Removed punches all
            // need a non-blank reason.
            if (ByAdmin && string.IsNullOrWhiteSpace(Reason))
                return "Say why: every added or corrected punch keeps its reason.";
            // The reason is checked before the operator, so a record missing both reports the
            // reason first.
            if (ByAdmin && By is null)
                return "An added or corrected punch must say which admin made it.";
            // A clock punch with no reason and no operator is valid, as the person punched it
            // themselves.
            return null;
        }
    }
}
