namespace JalmeTia.Core.Site;

/// <summary>
/// What this register holds now, for GALBERIX's site to sign its instructions against: the head of
/// each register's record by its key's fingerprint, and the company data key id.
/// </summary>
public sealed record InstructionHeads(IReadOnlyDictionary<string, string> Registers, string? CompanyKey);
