using JalmeTia.Core.Security;
using JalmeTia.Core.Site;

namespace JalmeTia.Data;

/// <summary>
/// A write refused because this register no longer sells: taken out of use, or no licence.
/// Nothing was recorded. <see cref="Cause"/> says which.
/// </summary>
public sealed class RegisterRetiredException(ViewerCause cause)
    : InvalidOperationException($"This register {cause.Happened}, so nothing was recorded.")
{
    /// <summary>A refusal for a removal this register found in its own records.</summary>
    public RegisterRetiredException(RegisterRemoval removal) : this(ViewerCause.Of(removal))
    {
    }

    /// <summary>Why this register no longer sells.</summary>
    public ViewerCause Cause { get; } = cause;
}
