/*
 * Three PIN delegates take a ReadOnlySpan<char> and return nothing, a PinCheck or a string.
 */
using JalmeTia.Core.Security;

namespace JalmeTia.ViewModels.Security;

public delegate void PinChange(ReadOnlySpan<char> pin);

public delegate PinCheck PinChecker(ReadOnlySpan<char> pin);

public delegate string PinSaver(ReadOnlySpan<char> pin);
