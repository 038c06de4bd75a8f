/*
 * Every field defaults to null or false, so a bare new UpdateState() records nothing accepted,
 * pending or requested.
 */
namespace JalmeTia.Data.Update;

public sealed record UpdateState(
    string? LastAcceptedIssued = null, string? HighestMinimum = null,
    string? PendingVersion = null, string? PendingFile = null, bool PendingRequired = false,
    string? PendingManifest = null, string? PendingSignature = null,
    string? RequestedId = null, string? RequestedVersion = null);
