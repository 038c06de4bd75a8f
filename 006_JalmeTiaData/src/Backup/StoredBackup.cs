using JalmeTia.Core.Backup;

namespace JalmeTia.Data.Backup;

/// <summary>
///   One copy a backup store is holding.
/// </summary>
/// <param name="RemoteId">The store's own name for it: a path, or the file id.</param>
/// <param name="Manifest">
///   The copy's manifest, or null when the holder will not say. A copy without
///   one is still listed and still counted.
/// </param>
/// <param name="SizeBytes">The size of the copy she keeps, not the database underneath it.</param>
/// <param name="FileSha256">
///   The SHA-256 over the whole file, or null when the holder never listed one.
///   Not computed here.
/// </param>
/// <param name="StoredAt">The store's own timestamp for when the copy went up, for fetching it back and for listing.</param>
public sealed record StoredBackup(
    string RemoteId,
    BackupManifest? Manifest,
    long SizeBytes,
    string? FileSha256,
    DateTimeOffset StoredAt);

/// <summary>
///   What one copy said.
/// </summary>
/// <param name="Stored">The copy, or null when the holder said no.</param>
/// <param name="Message">The holder's own sentence for the result message.</param>
public sealed record BackupPut(StoredBackup? Stored, string Message);
