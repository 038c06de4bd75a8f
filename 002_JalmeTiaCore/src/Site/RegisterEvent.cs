using System.Globalization;
using JalmeTia.Core.Security;

namespace JalmeTia.Core.Site;

/// <summary>What a user of the site did with the register list.</summary>
public enum RegisterEventKind
{
    /// <summary>Taken out of use; because the master was lost, stolen, or the register was replaced.</summary>
    Retire,

    /// <summary>Given a new name.</summary>
    Rename,

    /// <summary>A register the list did not hold, added.</summary>
    Admit
}

/// <summary>
/// One change the Register Admin made on the site.
/// </summary>
/// <remarks>
/// Retiring, renaming or admitting a station is a decision somebody with the terminal made, in
/// a room, at a moment. The list the site serves only says what is on it now, so this is what
/// is left when that decision is argued about afterwards: who, when, and which records it changed.
/// One event is one change. It is plain data and carries no writing of its own.
/// </remarks>
public sealed record RegisterEvent(
    Guid Id,
    RegisterEventKind Kind,
    DateTimeOffset At,
    string By,
    int ActorStation,
    RegisterEventSubject Subject)
{
    /// <summary>The master was lost or stolen rather than discarded.</summary>
    /// <remarks>Only meaningful for <see cref="RegisterEventKind.Retire" />.</remarks>
    public bool? Stolen { get; init; }

    /// <summary>What was said of it: a reason for a retirement.</summary>
    public string? Reason { get; init; }

    /// <summary>What the subject was renamed to. For <see cref="RegisterEventKind.Rename" />.</summary>
    public string? NewName { get; init; }

    /// <summary>The register an admission replaces, where the operator said which one it was.</summary>
    public RegisterEventSubject? Replaces { get; init; }

    /// <summary>
    /// Only a retired record can be logged as a retirement; a record without a note throws rather
    /// than producing an event with no reason.
    /// </summary>
    public static RegisterEvent Retired(RegisterRecord retired, int actor, string by, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(retired);

        var note = retired.Retired ?? throw new ArgumentException(
            $"Register {retired.Station} is not retired.", nameof(retired));
        // A replacement takes precedence over the stolen flag in the reason, so a stolen register
        // that was replaced reads "replaced by Register 7", not "stolen or lost".
        var reason = note.ReplacedBy is { } by2
            ? $"replaced by {RegisterRecord.DefaultName(by2)}"
            : note.Stolen ? "stolen or lost" : "taken out of use";
        return new RegisterEvent(Guid.NewGuid(), RegisterEventKind.Retire, at, by, actor,
            RegisterEventSubject.Of(retired))
        {
            Stolen = note.Stolen,
            Reason = string.IsNullOrWhiteSpace(note.Reason) ? reason : $"{reason}: {note.Reason.Trim()}"
        };
    }

    public static RegisterEvent Renamed(RegisterRecord renamed, int actor, string by, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(renamed);

        return new RegisterEvent(Guid.NewGuid(), RegisterEventKind.Rename, at, by, actor,
            RegisterEventSubject.Of(renamed))
        {
            NewName = renamed.Name?.Trim() ?? string.Empty
        };
    }

    public static RegisterEvent Admitted(RegisterRecord admitted, RegisterRecord? replaced,
        int actor, string by, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(admitted);

        return new RegisterEvent(Guid.NewGuid(), RegisterEventKind.Admit, at, by, actor,
            RegisterEventSubject.Of(admitted))
        {
            Replaces = replaced is null ? null : RegisterEventSubject.Of(replaced)
        };
    }

    /// <summary>A sentence for the list, in the shape a register listing already uses.</summary>
    public string Describe() => Kind switch
    {
        RegisterEventKind.Retire => $"{Subject.Label} - {Reason}",
        RegisterEventKind.Rename => $"{Subject.Label} renamed {NewName}",
        _ => Subject.Label + " added" +
            (Replaces is { } r ? $", replacing {r.Label}" : string.Empty)
    };

    public string? Problem()
    {
        if (Id == Guid.Empty)
        {
            return "An event needs an id.";
        }
        if (string.IsNullOrWhiteSpace(By))
        {
            return "An event says who made the change.";
        }

        // The same bound the identity itself holds, so the event and the thing it names cannot
        // come apart.
        var subject = new RegisterIdentity(Subject.Station, Subject.PublicKey).Problem();
        if (subject is not null)
        {
            return subject;
        }

        switch (Kind)
        {
            // Stolen must be set for a retirement, even when false, so an event cannot leave it
            // unclear whether the master went missing.
            case RegisterEventKind.Retire when Stolen is null:
                return "A retire says whether the register was stolen.";
            case RegisterEventKind.Rename when string.IsNullOrWhiteSpace(NewName):
                return "A rename carries the new name.";
            // The length is counted after trimming, so surrounding spaces do not push a name over
            // 80 characters.
            case RegisterEventKind.Rename when NewName!.Trim().Length > 80:
                return "A name is at most 80 characters on the site.";
            // The replaced register is checked the same way as the subject, but only when one is
            // given.
            case RegisterEventKind.Admit when Replaces is { } replaces
                && new RegisterIdentity(replaces.Station, replaces.PublicKey).Problem() is { } problem:
                return problem;
            default:
                return null;
        }
    }

    public override string ToString() =>
        $"{Kind} {Subject.Label} at {At.ToString("u", CultureInfo.InvariantCulture)} ({Id:D})";
}
