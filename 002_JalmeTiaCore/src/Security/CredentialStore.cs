namespace JalmeTia.Core.Security;

/// <summary>The credential sidecar could not be read or written — disk gone, access denied,
/// locked by another process, or a corrupt/damaged sidecar file. Deliberately an exception rather
/// than a nullable result: an empty state from a failed read would look identical to "file does not
/// exist" and risk re-seeding over an unreadable sidecar (the coordinator catches this one type and
/// degrades to the offline policy instead of crashing).</summary>
public sealed class CredentialStoreException : Exception
{
    public CredentialStoreException() { }
    public CredentialStoreException(string message) : base(message) { }
    public CredentialStoreException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>In-memory store for tests — holds the last saved state (or empty).</summary>
public sealed class InMemoryCredentialStore : ICredentialStore
{
    /// <summary>
    /// Starts empty rather than null, so Load before any Save returns CredentialState.Empty,
    /// matching a store with no sidecar yet.
    /// </summary>
    private CredentialState _state = CredentialState.Empty;
    public int Saves { get; private set; }
    public CredentialState Load() => _state;
    public void Save(CredentialState state)
    {
        // A null state is rejected before any change, so neither the held state nor the Saves
        // count moves on a bad call.
        ArgumentNullException.ThrowIfNull(state);
        _state = state;
        // Counts every Save, including repeats of the same state, so tests can assert how often a
        // write happened.
        Saves++;
    }
}
