namespace JalmeTia.Core.Security;

/// <summary>The machine's own key store, where keys are held out of reach of copied files.</summary>
public interface IPlatformKeyStore
{
    /// <summary>
    /// The store's name, for display.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Whether this machine offers such a store.
    /// </summary>
    bool Offered { get; }

    PlatformKey Open(string name);

    /// <summary>
    /// Takes a key other than the one named in notThis; on failure it returns whyNot.
    /// </summary>
    PlatformKey TakeSpare(string notThis, out string whyNot);

    /// <summary>
    /// Returns false, and gives the reason, when the key cannot be marked used.
    /// </summary>
    bool MarkUsed(string name, out string whyNot);
}
