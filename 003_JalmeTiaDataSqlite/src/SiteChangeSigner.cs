using JalmeTia.Core.Security;

namespace JalmeTia.Data.Sqlite;

/// <summary>
/// Proves a register change with the site's own word: the proof is the site's signed text as it
/// came, whatever record it is put on. The site's text names what it supersedes itself, so the
/// predecessor is not added to it.
/// </summary>
public sealed class SiteChangeSigner(RegisterChangeProof proof) : IRegisterChangeSigner
{
    public RegisterChangeProof Prove(RegisterRecord record, string predecessor)
    {
        ArgumentNullException.ThrowIfNull(record);
        return proof;
    }
}
