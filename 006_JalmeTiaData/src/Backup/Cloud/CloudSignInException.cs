namespace JalmeTia.Data.Backup.Cloud;

/// <summary>Signing in to a cloud drive did not work, in the words to show the shop.</summary>
public sealed class CloudSignInException(string message, Exception? inner = null) : Exception(message, inner);
