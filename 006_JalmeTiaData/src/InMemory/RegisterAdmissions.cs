using JalmeTia.Core.Security;

namespace JalmeTia.Data.InMemory;

/// <summary>
/// The register-changing behaviour beyond admitting one register, over a <see cref="RegisterList"/>: the in-memory store and the shared register list run the same rules.
/// </summary>
public static class RegisterAdmissions
{
    public static RegisterRecord Retired(RegisterList list, int station, int thisRegister, string reason, string by, DateTimeOffset when, long point)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        if (station == thisRegister)
        {
            // A register cannot retire itself; only another register takes it out of use.
            throw new InvalidOperationException("This is " + list.Label(station) + ", and it is running: a register is taken out of use from another register. Nothing was changed.");
        }
        // A number that is not on the list throws, and its message uses the default name because
        // there is no record to label.
        return (list.Find(station) ?? throw new InvalidOperationException(RegisterRecord.DefaultName(station) + " is not on the list of registers. Nothing was changed."))
            .Retire(point, by, when, null, false, reason);
    }

    /// <summary>Replaces a register's name on the shop's list. Only an active register is renamed: an out-of-use one keeps the name it had, so its trail stays readable, like every note and report on it.</summary>
    public static RegisterRecord Renamed(RegisterList list, int station, string name)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var register = (list.Find(station) ?? throw new InvalidOperationException(RegisterRecord.DefaultName(station) + " is not on the list of registers. Nothing was changed."));
        if (register.IsOutOfUse)
        {
            throw new InvalidOperationException(register.Label + " is " + register.Status.ToLowerInvariant() + ": it keeps the name it had. Nothing was changed.");
        }
        // NameTaken gives the clash as text; that text opens the message shown.
        if (list.NameTaken(name, station) is { } taken)
        {
            throw new InvalidOperationException(taken + " Nothing was renamed.");
        }
        // The name is stored trimmed, but it is checked as typed.
        return register with { Name = name.Trim() };
    }

    /// <summary>A running register cannot be replaced from itself.</summary>
    public static void RefuseReplacingItself(AdmissionRequest request, int thisRegister)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Replaces == thisRegister)
        {
            throw new InvalidOperationException(
                $"This register is Register {thisRegister} and is running: a new computer cannot replace it from here. Nothing was added.");
        }
    }
}
