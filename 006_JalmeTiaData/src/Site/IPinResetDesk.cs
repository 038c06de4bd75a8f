using JalmeTia.Core.Site;

namespace JalmeTia.Data.Site;

/// Two doors into GALBERIX's desk for a PIN reset.
public interface IPinResetDesk
{
    /// The company email and password are used for
    /// THIS ask only.
    Task<PinResetAsk> AskAsOwnerAsync(
        string email, string password, string ownerCode,
        CancellationToken cancellationToken = default);

    /// The code arrives folded (OrderCodes.Fold).
    Task<PinResetAsk> AskWithSupportCodeAsync(
        string code, CancellationToken cancellationToken = default);
}
