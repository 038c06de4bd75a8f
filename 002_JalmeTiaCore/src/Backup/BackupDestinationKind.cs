namespace JalmeTia.Core.Backup;

/// <summary>Where a copy goes.</summary>
public enum BackupDestinationKind { Folder, GtServer, GoogleDrive, OneDrive }
