namespace JalmeTia.Data.InMemory;

/// <summary>
/// The other half of a test: a second register whose status can be set and changed,
/// as though the working machine were on the network or not.
/// </summary>
public sealed class FakeRegisterLink(PeerStatus status) : IRegisterLink
{
    /// <inheritdoc />
    public PeerStatus Status { get; private set; } = status;

    /// <inheritdoc />
    public event EventHandler? StatusChanged;

    /// <summary>Change what this register appears to have.</summary>
    /// <param name="status">The new state.</param>
    public void Set(PeerStatus status)
    {
        // The status is set before the event is raised, so a handler reading Status sees the new
        // value.
        Status = status;
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }
}
