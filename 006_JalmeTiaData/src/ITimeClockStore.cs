/*
 * Time clock people and punches. Loaded pairs the people with a Guid-to-Guid version map. The
 * second Save overload takes one such loaded version, or null.
 */
using JalmeTia.Core.TimeClock;

namespace JalmeTia.Data;

public interface ITimeClockStore
{
    IReadOnlyList<ClockPerson> People();

    (IReadOnlyList<ClockPerson> People, IReadOnlyDictionary<Guid, Guid> Versions) Loaded();

    void Save(ClockPerson person);

    void Save(ClockPerson person, Guid? loaded);

    IReadOnlyList<ClockPunch> Punches();

    void Record(ClockPunch punch);
}
