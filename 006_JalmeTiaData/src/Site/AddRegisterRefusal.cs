/*
 * Eight reasons a request to add a register can be refused.
 */
namespace JalmeTia.Data.Site;

public enum AddRegisterRefusal
{
    UnknownCode,
    NoSeat,
    ReplacesUnknown,
    WrongKind,
    EmailUnconfirmed,
    NotThisRegister,
    TryLater,
    Other,
}
