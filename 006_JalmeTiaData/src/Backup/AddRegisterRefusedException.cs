using JalmeTia.Data.Site;

namespace JalmeTia.Data.Backup;

/// <summary>GT's site did not add the new computer; the message says what to do next.</summary>
public sealed class AddRegisterRefusedException(AddRegisterRefusal kind, string message) : Exception(message)
{
    /// <summary>Why it was not added.</summary>
    public AddRegisterRefusal Kind { get; } = kind;
}
