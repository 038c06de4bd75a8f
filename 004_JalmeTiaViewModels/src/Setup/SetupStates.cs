/*
 * Setup enums for activation stages, how the recovery key was kept and setup choices, plus a
 * delegate that maps a PIN span to a string.
 */
namespace JalmeTia.ViewModels.Setup;

public enum ActivationStage { Ready, Asking, Waiting, Approved, Stopped, NoSeat, EmailUnconfirmed, WrongKind }

public delegate string PinHashing(ReadOnlySpan<char> pin);

public enum RecoveryKeyKept { Printed, WrittenDown }

public enum SetupChoice { NewShop, Join, Restore, SampleData }
