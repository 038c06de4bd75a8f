using JalmeTia.Core.Security;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// The in-memory <see cref="IRegisterListRepository"/> behind tests: it keeps one <see cref="RegisterList"/> and changes it under a lock, by the same rules as the real store.
/// </summary>
public sealed class InMemoryRegisterListRepository : IRegisterListRepository
{
    private Func<int> _thisRegister;

    /// <param name="thisRegister">Which register this is; it cannot be replaced or taken out of use from here.</param>
    /// <param name="records">The list to start from.</param>
    public InMemoryRegisterListRepository(Func<int> thisRegister, IEnumerable<RegisterRecord> records)
    {
        _thisRegister = thisRegister;
        _list = new RegisterList(records);
    }
    private readonly Lock _gate = new();
    private RegisterList _list;

    public RegisterList Current()
    {
        using (_gate.EnterScope())
        {
            // RegisterList is replaced whole on every change and not changed in place, so
            // returning it as it is gives a consistent snapshot.
            return _list;
        }
    }

    public Admission Admit(AdmissionRequest request, string? typedCode, string admin, DateTimeOffset when, IRegisterChangeSigner? proof = null, int atLeast = 0)
    {
        ArgumentNullException.ThrowIfNull(request);
        using (_gate.EnterScope())
        {
            // Checked inside the lock, before numbering, so a refused request leaves the list as
            // it was.
            RegisterAdmissions.RefuseReplacingItself(request, _thisRegister());
            var (next, admission) = RegisterNumbering.Admit(_list, request, typedCode, admin, when,
                Math.Max(Math.Max(_list.HighestNumber, _thisRegister()), atLeast), _ => 0, _ => false);
            _list = next;
            return admission;
        }
    }

    public void Save(RegisterRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        using (_gate.EnterScope())
        {
            // With replaces the record that has the same number, or adds it; no rules are run,
            // unlike Retire and Rename.
            _list = _list.With([record]);
        }
    }

    public RegisterRecord Retire(int station, string reason, string by, DateTimeOffset when, IRegisterChangeSigner? proof = null)
    {
        using (_gate.EnterScope())
        {
            var retired = RegisterAdmissions.Retired(_list, station, _thisRegister(), reason, by, when, 0);
            _list = _list.With([retired]);
            return retired;
        }
    }

    public RegisterRecord Rename(int station, string name, IRegisterChangeSigner? proof = null)
    {
        using (_gate.EnterScope())
        {
            var renamed = RegisterAdmissions.Renamed(_list, station, name);
            _list = _list.With([renamed]);
            return renamed;
        }
    }
}
