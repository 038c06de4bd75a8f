namespace JalmeTia.Core.Backup;

/// <summary>
/// The key derivation recorded beside a company's data key, per company.
/// </summary>
public sealed record CompanyKeyKdf(string Name, int Iterations, string Salt, int? MemoryKiB = null,
    int? Parallelism = null);
