/*
 * Sends register events through a named channel and reconciles a snapshot of the register list.
 */
using JalmeTia.Core.Site;

namespace JalmeTia.Data.Site;

public interface IRegisterEventChannel
{
    string Name { get; }

    Task<EventDelivery> SendAsync(RegisterEvent e, CancellationToken cancellationToken = default);

    Task<ReconcileResult> ReconcileAsync(RegisterListSnapshot snapshot, CancellationToken cancellationToken = default);
}
