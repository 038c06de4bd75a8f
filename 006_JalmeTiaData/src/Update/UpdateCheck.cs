/*
 * One check's outcome: its time, the Reached flag, an optional message and the resulting update
 * state.
 */
namespace JalmeTia.Data.Update;

public sealed record UpdateCheck(
    DateTimeOffset At, bool Reached, string? Message, UpdateState Pending);
