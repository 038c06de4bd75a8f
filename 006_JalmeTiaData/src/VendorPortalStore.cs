using JalmeTia.Core.DealerAccounts;
using JalmeTia.Core.VendorPortal;

namespace JalmeTia.Data;

/// <summary>What sits behind the vendor portal the host publishes.</summary>
public interface IVendorPortalStore
{
    /// <summary>Every vendor's current portal access, one per vendor.</summary>
    IReadOnlyList<VendorPortalAccess> Access();

    /// <summary>Record the access the host is now publishing for a vendor.</summary>
    void SaveAccess(VendorPortalAccess access);

    /// <summary>Every vendor's standing answer.</summary>
    IReadOnlyList<VendorChangeDecision> Decisions();

    /// <summary>Record an answer. An answer written twice is refused, in words the caller
    /// can show - one change, one answer.</summary>
    void Decide(VendorChangeDecision decision);

    /// <summary>Every W-9 a vendor has sent.</summary>
    IReadOnlyList<VendorW9Received> W9s();

    /// <summary>Record a W-9 a vendor has sent. A submission already there is left as it is,
    /// and the answer says whether this call stored anything new.</summary>
    bool SaveW9(VendorW9Received w9);

    /// <summary>Every W-9 answer the clerk has written.</summary>
    IReadOnlyList<VendorW9Decision> W9Decisions();

    /// <summary>Record a W-9 answer. A second answer for a submission already answered is
    /// refused - one form, one answer.</summary>
    void DecideW9(VendorW9Decision decision);

    /// <summary>Every W-9 key a portal has published here.</summary>
    IReadOnlyList<VendorW9KeyPublished> W9KeysPublished();

    /// <summary>Record a W-9 key a portal has published here.</summary>
    void SaveW9KeyPublished(VendorW9KeyPublished key);

    /// <summary>What the settings are stamped at.</summary>
    EntryOrder? SettingsVersion();

    /// <summary>What <paramref name="dealerId"/>'s data are stamped at.</summary>
    EntryOrder? DealerVersion(Guid dealerId);

    /// <summary>The sequence of the last owner request answered here (0 if none).</summary>
    int OwnerRequestsDone();

    /// <summary>Whether the owner change stamped with <paramref name="requestId"/> has
    /// already been written here.</summary>
    bool OwnerRequestWritten(string requestId);

    /// <summary>How many writes this store has taken for the dealer - zero unless a store
    /// says otherwise.</summary>
    long Saves(Guid dealerId) => 0;

    /// <summary>Which generation of store is answering - one unless a store says
    /// otherwise.</summary>
    int Generation() => 1;
}

/// <summary>
/// The portal's answers kept where the program is running - for the demo and for tests.
/// </summary>
public sealed class InMemoryVendorPortalStore : IVendorPortalStore
{
    // Not SQLite, so lock: the host rewrites the list while the portal reads it.
    private readonly Lock _gate = new();
    private readonly List<VendorPortalAccess> _access = [];
    private readonly List<VendorChangeDecision> _decisions = [];
    private readonly List<VendorW9Received> _w9s = [];
    private readonly List<VendorW9Decision> _w9Decisions = [];
    private readonly List<VendorW9KeyPublished> _w9KeysPublished = [];
    /// <summary>
    /// One counter shared by every stamped list, so stamps on access rows and W-9s never repeat
    /// within this store.
    /// </summary>
    private long _lamport;
    private readonly int _station;

    /// <param name="station">The station this store stamps its entries with.</param>
    public InMemoryVendorPortalStore(int station = 1) => _station = station;

    /// <inheritdoc />
    public IReadOnlyList<VendorPortalAccess> Access()
    {
        using var _ = _gate.EnterScope();
        // One row per vendor id, the newest.
        return [.. _access.GroupBy(a => a.VendorId)
            .Select(g => g.MaxBy(a => a.Order)!)];
    }

    /// <inheritdoc />
    public void SaveAccess(VendorPortalAccess access)
    {
        ArgumentNullException.ThrowIfNull(access);
        using var _ = _gate.EnterScope();
        _lamport++;
        // The caller's own order is ignored; the store's counter and station decide which row is
        // newest.
        _access.Add(access with { Order = new(_lamport, _station, _lamport) });
    }

    /// <inheritdoc />
    public IReadOnlyList<VendorChangeDecision> Decisions()
    {
        using var _ = _gate.EnterScope();
        return [.. _decisions];
    }

    /// <inheritdoc />
    public void Decide(VendorChangeDecision decision)
    {
        ArgumentNullException.ThrowIfNull(decision);
        using var _ = _gate.EnterScope();
        // Checked under the same lock as the add, so two threads cannot both record an answer for
        // one change.
        if (_decisions.Any(d => d.RequestId == decision.RequestId))
        {
            throw new ArgumentException("That change was answered already.", nameof(decision));
        }
        _decisions.Add(decision);
    }

    /// <inheritdoc />
    public IReadOnlyList<VendorW9Received> W9s()
    {
        using var _ = _gate.EnterScope();
        return [.. _w9s];
    }

    /// <inheritdoc />
    public bool SaveW9(VendorW9Received w9)
    {
        ArgumentNullException.ThrowIfNull(w9);
        using var _ = _gate.EnterScope();
        // A repeated submission leaves the counter alone, so only new forms take a stamp.
        if (_w9s.Any(w => w.SubmissionId == w9.SubmissionId)) { return false; }
        _lamport++;
        _w9s.Add(w9 with { Order = new(_lamport, _station, _lamport) });
        return true;
    }

    /// <inheritdoc />
    public IReadOnlyList<VendorW9Decision> W9Decisions()
    {
        using var _ = _gate.EnterScope();
        return [.. _w9Decisions];
    }

    /// <inheritdoc />
    public void DecideW9(VendorW9Decision decision)
    {
        ArgumentNullException.ThrowIfNull(decision);
        using var _ = _gate.EnterScope();
        if (_w9Decisions.Any(d => d.SubmissionId == decision.SubmissionId))
        {
            throw new ArgumentException("That W-9 was answered already.", nameof(decision));
        }
        _w9Decisions.Add(decision);
    }

    /// <inheritdoc />
    public IReadOnlyList<VendorW9KeyPublished> W9KeysPublished()
    {
        using var _ = _gate.EnterScope();
        return [.. _w9KeysPublished];
    }

    /// <inheritdoc />
    public void SaveW9KeyPublished(VendorW9KeyPublished key)
    {
        ArgumentNullException.ThrowIfNull(key);
        using var _ = _gate.EnterScope();
        _w9KeysPublished.Add(key);
    }

    /// <inheritdoc />
    public int OwnerRequestsDone()
    {
        using var _ = _gate.EnterScope();
        // Rows with no owner request count as 0, and an empty store gives 0 rather than throwing.
        return _access.Select(a => a.OwnerRequestSequence ?? 0).DefaultIfEmpty(0).Max();
    }

    /// <inheritdoc />
    public bool OwnerRequestWritten(string requestId)
    {
        using var _ = _gate.EnterScope();
        // Ordinal and null-aware, so a null id matches any row without an owner request.
        return _access.Any(a => string.Equals(a.OwnerRequestId, requestId, StringComparison.Ordinal));
    }

    /// <inheritdoc />
    public EntryOrder? SettingsVersion() => new(1, _station, 1);

    /// <inheritdoc />
    public EntryOrder? DealerVersion(Guid dealerId) => new(1, _station, 1);
}
