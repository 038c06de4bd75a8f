/*
 * Five reasons, one picked to say why something is behind.
 */
namespace JalmeTia.Data;

public enum BehindWhy
{
    NotReceived,
    HeldLong,
    TookTooLong,
    Generation,
    HeldBack,
}
