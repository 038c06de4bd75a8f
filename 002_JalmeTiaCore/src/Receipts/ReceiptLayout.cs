/*
 * Lists the three relative text sizes a receipt layout uses.
 */
namespace JalmeTia.Core.Receipts;

public enum ReceiptTextSize
{
    Normal,
    Smaller,
    Larger
}
