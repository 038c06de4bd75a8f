/*
 * Five categories an activity item is filed under; security log lines always use UsersAndSecurity.
 */
namespace JalmeTia.Data.Activity;

public enum ActivityKind
{
    Sales,
    ReturnsAndVoids,
    VendorsAndBooths,
    UsersAndSecurity,
    SettingsAndSync,
}
