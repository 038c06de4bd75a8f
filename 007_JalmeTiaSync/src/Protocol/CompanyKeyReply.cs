namespace JalmeTia.Sync.Protocol;

// One key answer, with its key id when known.
public sealed record CompanyKeyReply(string Key, string? KeyId = null);
