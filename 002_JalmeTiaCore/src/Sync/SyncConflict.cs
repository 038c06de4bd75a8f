using System.Globalization;

namespace JalmeTia.Core.Sync;

/// <summary>
/// One thing two registers each wrote without seeing the other's: what kind, what it is about
/// (<see cref="Subject"/>), how heavy it is (how many entries it stands on), the title and sentence
/// that say it, the answers an admin may give, and what it holds back until then.
/// </summary>
public sealed record SyncConflict(ConflictKind Kind, string Subject, int Weight, string Title, string Words,
    IReadOnlyList<ConflictChoice> Choices)
{
    /// <summary>What an answer to it is recorded under (<see cref="ConflictDecision.Key"/>).</summary>
    public string Key => $"{Kind}:{Subject}";

    /// <summary>What the effect of an answer is written under, so one answer is carried out once:
    /// the key and the weight it was given at.</summary>
    public string AnswerKey => string.Create(CultureInfo.InvariantCulture, $"conflict:{Key}:{Weight}");

    /// <summary>What it holds back until an admin decides.</summary>
    public IReadOnlyList<ConflictHold> Holds { get; init; } = [];

    /// <summary>How the activity log names it: its own words where it has them, the title otherwise.</summary>
    public string LogTitle { get => _logTitle ?? Title; init => _logTitle = value; }

    private readonly string? _logTitle;
}

/// <summary>One answer an admin may give a conflict: its label, what it does, and the effect carried out.</summary>
public sealed record ConflictChoice(string Label, string Does, ConflictEffect Effect);

/// <summary>One side of a record changed apart: the register, when, who (where known), and what the change made it.</summary>
public sealed record EditedApartSide(int Register, DateTimeOffset At, string? By, string Value);
