using JalmeTia.Core.Payments;
using JalmeTia.Core.Security;
using System.Globalization;
using System.Text;

namespace JalmeTia.Core.Diagnostics;

/// <summary>
/// Turning an unhandled exception into something an operator can say out loud: a
/// sentence — what happened and what to do — with the raw .NET message below it,
/// where support can still see it. Static and window-free, so every host can use it.
/// Everything it hands back is scrubbed of card numbers and tax identifiers.
/// </summary>
public static class Problems
{
    /// <summary>
    /// A log file entry for one problem: the time, where it happened, the program
    /// version, the sentence that was shown, and the full exception with its stack.
    /// </summary>
    public static string LogEntry(DateTimeOffset at, string where, string plain, Exception problem)
    {
        // Only the exception is checked here; where and plain go in as given.
        ArgumentNullException.ThrowIfNull(problem);

        // The detail goes into a file that is handed to support, so it is scrubbed:
        // a card number can ride inside an exception message from the card terminal,
        // and a tax identifier must never reach a log file.
        return Scrub(new StringBuilder()
            .Append(CultureInfo.InvariantCulture, $"{at:yyyy-MM-dd HH:mm:ss zzz}  {where}  (program {ProgramVersion.Current.Text})")
            .AppendLine()
            .Append("  Shown: ").AppendLine(plain)
            .Append("  ").AppendLine(problem.ToString().ReplaceLineEndings(Environment.NewLine + "  "))
            .AppendLine()
            .ToString());
    }

    /// <summary>
    /// The sentence for a problem. A cryptography failure anywhere in the chain of
    /// causes wins, because a wrapper's own type would name the wrong problem.
    /// </summary>
    public static string Plain(Exception problem)
    {
        ArgumentNullException.ThrowIfNull(problem);

        // The whole chain is searched for the cryptography case only. The other cases match on the
        // outermost type, so a wrapped IOException falls to Unexpected.
        return Causes(problem).Any(e => e is System.Security.Cryptography.CryptographicException)
            ? Cryptography
            : problem switch
            {
                System.IO.IOException or UnauthorizedAccessException =>
                    Scrub("The register's data could not be written on this computer: " + problem.Message),
                System.Data.Common.DbException =>
                    "The register's database could not be written.",
                InvalidOperationException =>
                    Scrub(problem.Message),
                _ => Unexpected,
            };
    }

    /// <summary>
    /// The technical detail: every cause in the chain, with its type, message and code.
    /// </summary>
    public static string Detail(Exception problem)
    {
        ArgumentNullException.ThrowIfNull(problem);

        return Scrub(string.Join(
            " <- ",
            Causes(problem).Select(e =>
            {
                // The HResult is formatted as eight hex digits, for example 0x80070005. The same
                // text is then searched for in the message.
                var code = FormattableString.Invariant($"0x{e.HResult:X8}");
                // A message that already carries its own code does not get it twice.
                return e.Message.Contains(code, StringComparison.OrdinalIgnoreCase)
                    ? e.GetType().Name + ": " + e.Message
                    : $"{e.GetType().Name}: {e.Message} ({code})";
            })));
    }

    /// <summary>
    /// The plain and detail sentences are placed as given, without scrubbing. Callers are expected
    /// to pass in the outputs of Plain and Detail.
    /// </summary>
    public static string Closing(string plain, string detail, string? loggedTo) =>
        "Kestrel-Mall-Manager met a problem it did not expect, and has to close." +
            Environment.NewLine + Environment.NewLine +
        plain + Environment.NewLine + Environment.NewLine +
        (loggedTo is null
            ? "It could not be written to a log file on this computer."
            : "What happened is written to " + loggedTo + " - give Kestrel that file.") +
        " If it happens again, ask Kestrel for help." + Environment.NewLine +
        Environment.NewLine +
        "Technical detail, for Kestrel: " + detail;

    /// <summary>Removes card numbers and tax identifiers from a text.</summary>
    public static string Scrub(string text) => TaxIdFilter.Redact(CardNumberFilter.Redact(text));

    public const string Cryptography =
        "This computer's security system (Windows' DPAPI and CNG cryptography) could not make or protect the register's keys.";

    public const string Unexpected = "Something went wrong that the program did not expect.";

    public const string ClosingTitle = "Kestrel-Mall-Manager - a problem";

    /// <summary>
    /// The problem and each of its causes, outermost first.
    /// </summary>
    private static IEnumerable<Exception> Causes(Exception problem)
    {
        var cause = problem;
        // The loop ends when a cause has no inner exception. Only the first inner exception of an
        // aggregate is followed, so any sibling exceptions are not listed.
        while (cause is not null)
        {
            yield return cause;
            // An AggregateException's own message says nothing; its first inner exception is the cause.
            cause = cause is AggregateException { InnerExceptions.Count: > 0 } aggregate
                ? aggregate.InnerExceptions[0]
                : cause.InnerException;
        }
    }
}
