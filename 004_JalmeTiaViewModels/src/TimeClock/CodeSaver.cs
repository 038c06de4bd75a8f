/*
 * One delegate that maps a time clock code span to a ClockPerson.
 */
using JalmeTia.Core.TimeClock;

namespace JalmeTia.ViewModels.TimeClock;

public delegate ClockPerson CodeSaver(ReadOnlySpan<char> code);
