/*
 * An exception type that carries only a message and adds nothing else.
 */
namespace JalmeTia.Core.Backup;

public sealed class BackupTamperedException(string message) : Exception(message);
