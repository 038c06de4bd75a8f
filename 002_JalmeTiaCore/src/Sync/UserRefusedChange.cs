namespace JalmeTia.Core.Sync;

/// <summary>
/// An administrator's change to a user that this register did not take, as an admin is asked about
/// it: the change (<see cref="Listed"/>) and, where this register took a change of its own against
/// it, that one (<see cref="Counterpart"/>); who and what it changed, on which register, when and on
/// whose word; and the admins there would be with this register's side kept or given up, and the
/// admins who may keep it.
/// </summary>
public sealed record UserRefusedChange(
    string Listed,
    string? Counterpart,
    string Key,
    string Who,
    string Did,
    int Register,
    DateTimeOffset At,
    string By,
    int Here,
    string? CounterWho,
    string? CounterDid,
    DateTimeOffset? CounterAt,
    string? CounterBy,
    IReadOnlyList<string> AdminsIfKept,
    IReadOnlyList<string>? AdminsIfTaken,
    IReadOnlyList<string> OnlyThese);
