namespace JalmeTia.Core.Install;

/// <summary>
/// How a move of a user's folders ended, and a readable sentence that says
/// what happened.
/// </summary>
public sealed record UserMoveResult(UserMoveOutcome Outcome, string Said);
