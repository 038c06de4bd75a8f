namespace JalmeTia.Data.Backup.Cloud;

/// <summary>One file in a drive's backup folder, as the drive describes it.</summary>
/// <param name="Id">The drive's own identifier for it.</param>
/// <param name="Name">Its name in the folder, or empty when not known.</param>
/// <param name="Size">Its size in bytes.</param>
/// <param name="Sha256">The drive's SHA-256 over it, lower-case hex; empty when the drive gave none.</param>
/// <param name="CreatedAt">When the drive stored it.</param>
public sealed record CloudFile(string Id, string Name, long Size, string Sha256, DateTimeOffset CreatedAt);
