using JalmeTia.Core.Update;

namespace JalmeTia.Data.Update;

/// <summary>
/// Where Windows' code signatures cannot be read: every installer is refused, since none can
/// be shown to be genuine.
/// </summary>
public sealed class NoAuthenticode : IInstallerSignature
{
    public SignatureCheck Check(string path)
        => new(false, null, $"its code signature cannot be checked on {System.Runtime.InteropServices.RuntimeInformation.OSDescription}, only on Windows");
}
