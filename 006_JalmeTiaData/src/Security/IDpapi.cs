namespace JalmeTia.Data.Security;

internal enum DpapiScope
{
    User,
    Machine,
}

/// The one place the Windows-only API is named. Application and test
/// code depend on this interface, and the one implementation that
/// names the Windows type sits alone in this folder.
internal interface IDpapi
{
    /// <summary>
    /// entropy and scope used to protect must match on unprotect.
    /// </summary>
    byte[] Protect(byte[] data, byte[] entropy, DpapiScope scope);

    byte[] Unprotect(byte[] data, byte[] entropy, DpapiScope scope);
}
