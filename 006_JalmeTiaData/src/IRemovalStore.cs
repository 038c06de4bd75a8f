using JalmeTia.Core.Security;

namespace JalmeTia.Data;

/// The removal's own plain-file home, outside the encrypted database
/// (if it went into the database, copying the
/// database around would move the removal with it).
public interface IRemovalStore
{
    RegisterRemoval? Read();

    /// <summary>
    /// Read and Write touch the plain file, never the database.
    /// </summary>
    void Write(RegisterRemoval removal);
}
