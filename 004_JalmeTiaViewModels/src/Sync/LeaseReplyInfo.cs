namespace JalmeTia.ViewModels.Sync;

// A register's reply about a record: whether the lease was granted, and who holds it otherwise.
public sealed record LeaseReplyInfo(bool Granted, LeaseHolder? Holder = null);
