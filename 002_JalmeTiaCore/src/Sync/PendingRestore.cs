using System;
using System.Globalization;

namespace JalmeTia.Core.Sync;

/// <summary>
/// The record of a restore push that was <b>deferred</b> because the shop was
/// mid sale; this register waits.
/// </summary>
public sealed record PendingRestore(
    SignedRestoreFlag Flag,
    DateTimeOffset ReceivedAt)
{
    /// <summary>Says what it means, over and above "waiting".</summary>
    public string Waiting => WaitingFor(
        "finish or park this sale, and this register follows.");

    /// <summary>The same line, naming the step the register stands at.</summary>
    public string WaitingFor(string what)
    {
        // Uses the invariant culture so the register number reads the same on every register,
        // whatever the local settings. Whatever is passed follows the colon unchanged, so it
        // should read as the rest of the sentence.
        return "Register "
            + Flag.Flag.IssuedBy.ToString(CultureInfo.InvariantCulture)
            + " is rolling the shop back to " + Flag.Flag.Backup.Name
            + ": " + what;
    }
}
