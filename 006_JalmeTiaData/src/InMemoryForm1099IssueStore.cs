/*
 * Issued 1099 records live in one list behind a lock; Record adds a batch and All returns a copy,
 * so callers never hold the live list.
 */
namespace JalmeTia.Data;

/// <summary>
/// Keeps the record of issued 1099 forms in memory only.
/// </summary>
public sealed class InMemoryForm1099IssueStore : IForm1099IssueStore
{
    private readonly System.Threading.Lock _gate = new();
    private readonly List<JalmeTia.Core.Reporting.Form1099Issued> _issued = [];

    public IReadOnlyList<JalmeTia.Core.Reporting.Form1099Issued> All()
    { lock (_gate) return [.. _issued]; }

    public void Record(IReadOnlyList<JalmeTia.Core.Reporting.Form1099Issued> issued)
    {
        ArgumentNullException.ThrowIfNull(issued);
        // One entry with a problem rejects the whole batch before the lock is taken, and its text
        // becomes the exception message.
        var withProblem = issued.FirstOrDefault(i => i.Problem != null);
        if (withProblem != null) throw new ArgumentException(withProblem.Problem, nameof(issued));
        lock (_gate) _issued.AddRange(issued);
    }
}
