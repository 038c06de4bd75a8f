/*
 * Peer connection status, with an event raised when it changes.
 */
namespace JalmeTia.Data;

public interface IRegisterLink
{
    PeerStatus Status { get; }

    event EventHandler? StatusChanged;
}
