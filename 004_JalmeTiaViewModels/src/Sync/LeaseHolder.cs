namespace JalmeTia.ViewModels.Sync;

/// <summary>
/// One till's claim on the books, as the admin page shows it: which register, who it is signed in as,
/// and since when. Two holders are the same when all three are.
/// </summary>
public sealed record LeaseHolder(int Register, string User, DateTimeOffset Since);
