namespace JalmeTia.Core.Site;

public sealed record SiteInstructionCheck(LicenceProblem Problem, SiteInstruction? Instruction)
{
   /// <summary>
   /// Both parts must hold: a check that reports no problem but carries no instruction still counts
   /// as not good.
   /// </summary>
   public bool Good => Problem == LicenceProblem.None && Instruction != null;

}

public sealed record LicenceGrant(SignedText Licence, SignedText Seats, SignedText Keys);

public sealed record LicenceCheckInRequest(
   string Version,
   int KeysSequence,
   DateTimeOffset? Holding)
{
   public int InstructionsSequence { get; init; }

   public InstructionHeads? Heads { get; init; }

   public string? RecoverySheetKeyId { get; init; }
}

/// <summary>
/// Answer to one check-in.
/// </summary>
public sealed record LicenceCheckInAnswer(
   LicenceCheckInKind Kind,
   string Message)
{
   public LicenceGrant? Grant { get; init; }

   /// <summary>
   /// Defaults to an empty list, so an answer without instructions never holds null here.
   /// </summary>
   public IReadOnlyList<SignedText> Instructions { get; init; } = [];

   public string? Nonce { get; init; }

   public DateTimeOffset? SiteTime { get; init; }

   public SiteFailure? Failure { get; init; }

   /// <summary>
   /// True only when the site was reached and could not answer, or answered in a way this program
   /// does not read; every other kind, including not reaching it, gives false.
   /// </summary>
   public bool GtDown => Kind is LicenceCheckInKind.Unavailable or LicenceCheckInKind.Refused;
}
