namespace JalmeTia.ViewModels.Infrastructure;

/// <summary>
/// What has already been said aloud, so each thing is said once rather than every time it
/// comes round again.
/// </summary>
/// <remarks>
/// Kept by identity rather than by value.
/// </remarks>
public sealed class CounterNotices
{
    /// <summary>
    /// Two equal but distinct objects are each said once, and the lock lets notices be asked about
    /// from more than one thread.
    /// </summary>
    private readonly HashSet<object> _told = new(ReferenceEqualityComparer.Instance);

    /// <summary>True the first time it is asked about the given object; false after that.</summary>
    public bool FirstTime(object about)
    {
        ArgumentNullException.ThrowIfNull(about);
        lock (_told) return _told.Add(about);
    }
}
