using JalmeTia.Core.Security;
using JalmeTia.Data;

namespace JalmeTia.ViewModels;

/// <summary>The removal of a register with no database: kept for as long as the register runs.</summary>
public sealed class InMemoryRemoval : IRemovalStore
{
    private RegisterRemoval? _removal;

    public RegisterRemoval? Read() => Volatile.Read(ref _removal);

    public void Write(RegisterRemoval removal) => Volatile.Write(ref _removal, removal);
}
