/*
 * Four reasons a company key request can be turned down.
 */
namespace JalmeTia.Data.Backup;

public enum CompanyKeyRefusal
{
    WrongCode,
    TooMany,
    OwnerTwoStepNotSetUp,
    UnknownKey,
}
