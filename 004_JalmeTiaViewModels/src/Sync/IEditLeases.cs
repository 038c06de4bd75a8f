/*
 * Defines the edit-lease contract: a record key is held by at most one reported holder, callers
 * take, break or release it and listen to Changed to re-query. NoEditLeases grants everything and
 * reports nothing.
 */
namespace JalmeTia.ViewModels.Sync;

public interface IEditLeases
{
    LeaseHolder? HolderOf(string recordKey);

    System.Threading.Tasks.Task<LeaseAnswer> TakeAsync(string recordKey, string user);

    void Release(string recordKey);

    Task<LeaseAnswer> BreakAsync(string recordKey, string user);

    event EventHandler? Changed;

    /// <summary>
    /// By default a lease never reports itself as lapsed.
    /// </summary>
    bool HasLapsed(string recordKey) => false;

    /// <summary>
    /// By default no registers are left to confirm a lease.
    /// </summary>
    IReadOnlyList<int> UnconfirmedWith(string recordKey) => [];
}

/// <summary>
/// Because it keeps the interface defaults, this never lapses and never has unconfirmed registers.
/// </summary>
public sealed class NoEditLeases : IEditLeases
{
    public static NoEditLeases Instance { get; } = new();

    /// <summary>
    /// Subscribers are dropped, so Changed is never raised.
    /// </summary>
    public event EventHandler? Changed { add { } remove { } }

    public LeaseHolder? HolderOf(string recordKey) => null;

    public Task<LeaseAnswer> TakeAsync(string recordKey, string user) => Task.FromResult(LeaseAnswer.Yours);

    public void Release(string recordKey) { }

    public Task<LeaseAnswer> BreakAsync(string recordKey, string user) => Task.FromResult(LeaseAnswer.Yours);
}

/// <summary>
/// A null HeldBy means the caller now holds the lease. Unreachable holds the numbers of registers
/// that could not be reached.
/// </summary>
public sealed record LeaseAnswer(LeaseHolder? HeldBy, IReadOnlyList<int> Unreachable)
{
    public static LeaseAnswer Yours { get; } = new(null, Array.Empty<int>());
}
