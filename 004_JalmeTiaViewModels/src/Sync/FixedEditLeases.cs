namespace JalmeTia.ViewModels.Sync;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

// Always the same answer: the holder and the unreachable registers it was made with. Changed never fires.
public sealed class FixedEditLeases(LeaseHolder? heldBy, IReadOnlyList<int> unreachable) : IEditLeases
{
    public event EventHandler? Changed
    {
        add { }
        remove { }
    }

    public LeaseHolder? HolderOf(string recordKey) => heldBy;

    public Task<LeaseAnswer> TakeAsync(string recordKey, string user) =>
        Task.FromResult(new LeaseAnswer(heldBy, unreachable));

    public void Release(string recordKey)
    {
    }

    /// <summary>
    /// Breaking reports no holder, yet HolderOf and TakeAsync still give the same fixed holder
    /// afterwards.
    /// </summary>
    public Task<LeaseAnswer> BreakAsync(string recordKey, string user) =>
        Task.FromResult(new LeaseAnswer(null, unreachable));
}
