namespace JalmeTia.Core.Security;

/// <summary>
/// Who last took the shop's key for a register, and when.
///
/// The shop's key serves the company data, so a register that has it is in
/// charge of it until another is handed it. It is written down before it
/// takes effect: a register that went off in the middle must come back
/// believing what it was doing.
/// </summary>
public sealed record KeyTaken(int Register, string KeyId, DateTimeOffset At, int? From)
{
    /// <summary>
    /// Whether the register wrote down the one-time recovery sheet when it
    /// gave the key to the computer it is on now. Old records say nothing:
    /// it is false unless a register said it was true.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool RecoverySheetKept { get; init; }
}
