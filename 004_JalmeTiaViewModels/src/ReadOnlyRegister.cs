using System;
using JalmeTia.Data;

namespace JalmeTia.ViewModels;

/// <summary>
/// Says it plainly when this register has been retired and can no longer sell, while looking things up
/// and printing reports stay open.
/// </summary>
public static class ReadOnlyRegister
{
    public const string Title = "This register is no longer active";

    /// <summary>Why the reads and the reports are still open, and why selling is not.</summary>
    public static string Note(RegisterServices services, string then)
    {
        // A null services is refused here rather than surfacing later as a failure reading
        // Standing.
        ArgumentNullException.ThrowIfNull(services);

        var because = services.Standing.Current;
        // With no current standing the note is empty, so the trailing text is not shown alone;
        // TrimEnd also drops the space when then is empty.
        return (because == null ? "" : because.Describe(null) + " " + then).TrimEnd();
    }

    /// <summary>
    /// The refusal this screen needs, whether the statement came back as it is or wrapped in the
    /// aggregate queries return.
    /// </summary>
    public static RegisterRetiredException? Refusal(Exception problem)
    {
        // Walks the InnerException chain, so a refusal wrapped in ordinary exceptions is still
        // found.
        for (var current = problem; current != null; current = current.InnerException)
        {
            if (current is RegisterRetiredException refusal)
            {
                return refusal;
            }

            if (current is AggregateException aggregate)
            {
                // Flatten unwraps nested aggregates, so each inner exception searched here is not
                // itself an aggregate.
                foreach (var inner in aggregate.Flatten().InnerExceptions)
                {
                    var found = Refusal(inner);
                    if (found != null)
                    {
                        return found;
                    }
                }

                // An aggregate ends the walk: its own InnerException is only its first inner,
                // already searched above.
                return null;
            }
        }

        return null;
    }

    /// <summary>What is left of this screen when the refusal turns up later, at a search the cashier ran.</summary>
    public static string KeptRunning(RegisterRetiredException refusal)
    {
        ArgumentNullException.ThrowIfNull(refusal);

        return refusal.Message + " The program stays open: look things up and print reports here, and sell on another register.";
    }
}
