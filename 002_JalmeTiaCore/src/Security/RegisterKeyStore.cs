namespace JalmeTia.Core.Security;

/// <summary>Where this register keeps the record of its own signing key (see <see cref="RegisterKeyring"/>).</summary>
public interface IRegisterKeyStore
{
    /// <summary>The record saved last; null or empty when there is none.</summary>
    string? Load();

    void Save(string wrapped);

    /// <summary>Runs <paramref name="work"/> with no other user of this store in between.</summary>
    T Exclusive<T>(Func<T> work);

    /// <summary>Whether what is saved here outlives this process, so a platform key it names has to
    /// be marked used there. A store is durable unless it says otherwise.</summary>
    bool Durable => true;
}

/// <summary>A key store held in this process only.</summary>
/// <param name="supportsPlatformKeys">Whether a platform key taken through this store is kept and
/// marked used there - only a store that outlives the process does that.</param>
public sealed class InMemoryRegisterKeyStore(bool supportsPlatformKeys) : IRegisterKeyStore
{
    private readonly Lock _gate = new();
    private string? _record;

    public bool Durable => supportsPlatformKeys;

    public string? Load()
    {
        using (_gate.EnterScope()) return _record;
    }

    public void Save(string wrapped)
    {
        ArgumentException.ThrowIfNullOrEmpty(wrapped);
        using (_gate.EnterScope()) _record = wrapped;
    }

    public T Exclusive<T>(Func<T> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        using (_gate.EnterScope()) return work();
    }
}
