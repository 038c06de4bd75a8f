/*
 * Flags that combine as bits: Hold and Push together make 3, None is neither.
 */
namespace JalmeTia.Sync;

[Flags]
internal enum Miss
{
    None = 0,
    Hold = 1,
    Push = 2,
}
