using JalmeTia.Core.TimeClock;
using JalmeTia.ViewModels.Infrastructure;
using CommunityToolkit.Mvvm.Input;

namespace JalmeTia.ViewModels.TimeClock;

/// <summary>One person on the time clock, as the roster shows them.</summary>
/// <param name="Person">The person.</param>
/// <param name="Status">What the person is doing now: clocked in since, or on break; "" at the desk.</param>
/// <param name="CodeText">The code, spelled out - "3 numbers"; "" for a badge.</param>
public sealed record ClockPersonRow(
    ClockPerson Person,
    string Status,
    string CodeText = "")
{
    /// <summary>Who this person is now, for the edit's compare-and-swap; null for anyone not on the clock.</summary>
    public Guid? Version { get; init; }

    /// <summary>The person's name.</summary>
    public string Name => Person.Name;

    /// <summary>How the person is paid - hours worked, or a yearly salary.</summary>
    public string KindText => Person.KindText;

    /// <summary>The row said out loud - who, how they are paid, what they are doing now, and their code.</summary>
    public string AccessibleName => $"{Name}, {KindText}, {Status}, {CodeText}";
}
