namespace JalmeTia.Core.Site;

/// <summary>What a register shows another of its licence: the licence, the seat statement and the
/// key statement it holds, each as signed, carried unopened.</summary>
public sealed record LicenceShown(SignedText? Licence, SignedText? Seats, SignedText? Keys);
