using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using JalmeTia.Core.Sync;

namespace JalmeTia.Core.Email;

/// <summary>
/// What the "Email outbox" screen says about each letter - and which letters may be sent again by
/// hand. A pure function of the stored history, so it is tested without a mail server and so whichever
/// register happens to be asked reaches the same answer.
///
/// <para>What the screen prints must never outrun what is known. A message is "Sending..." only while
/// a claim names it and is no older than <see cref="SendingTooLong"/>; an older claim is reported as
/// "May or may not have been sent". A message is "Sent" only on an attempt recorded as sent, and the
/// line names the register that sent it.</para>
///
/// <para>A message the server has refused becomes <see cref="OutboxState.Failed"/>, which is never
/// picked up by this program again by itself. Sending it again is a person's act, one message at a
/// time. A message is tried by itself at most <see cref="MaxTries"/> times.</para>
/// </summary>
public static class Outbox
{
    /// <summary>The most times a message may be tried by itself.</summary>
    public const int MaxTries = 3;

    /// <summary>
    /// How long after a try the next one is due: computed from the time of the try and shown beside
    /// the message, never stored.
    /// </summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(10);

    /// <summary>
    /// A claim older than this parks the item at <b>May or may not have been sent</b> rather than
    /// <b>Sending...</b>: the message may in truth have gone out over an exchange whose answer was
    /// lost, so this program does not send it again by itself.
    /// </summary>
    public static readonly TimeSpan SendingTooLong = TimeSpan.FromMinutes(15);

    /// <summary>
    /// The claim key for try <paramref name="attempt"/> of a message - one per try. The key is built
    /// here so that the page that shows the claim and the job that takes it use the same string.
    /// </summary>
    public static string JobKey(Guid message, int attempt) =>
        string.Create(CultureInfo.InvariantCulture, $"email:{message:N}:{attempt}");

    /// <summary>
    /// What the outbox screen says about one letter (the message itself is carried so that the screen
    /// needs nothing besides the item, and so that the reasons can say to whom the thing was written).
    /// <paramref name="claimed"/> is the time of the claim of every try of this message that is still
    /// named, keyed by try number.
    /// </summary>
    public static OutboxItem Of(OutgoingEmail message, IEnumerable<EmailAttempt> attempts,
        IReadOnlyDictionary<int, DateTimeOffset> claimed, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(attempts);
        ArgumentNullException.ThrowIfNull(claimed);

        // Attempts for other messages are dropped here, so the caller may pass the whole history.
        // Ordering by try number makes tries[^1] below the highest try, not the latest by clock.
        List<EmailAttempt> tries = attempts.Where(a => a.MessageId == message.Id)
            .OrderBy(a => a.Attempt).ToList();

        // A Sent attempt answers the whole of the rest: the thing has been sent, and an "Unknown" or
        // "Not sent" somewhere does not change that.
        EmailAttempt? delivered = tries.FirstOrDefault(a => a.Outcome == EmailAttemptOutcome.Sent);
        if (delivered is not null)
        {
            // More than one Sent attempt means the same letter went out twice; with three Sent
            // records the line adds "and 2 more time(s)".
            int times = tries.Count(a => a.Outcome == EmailAttemptOutcome.Sent);
            string again = times <= 1 ? string.Empty
                : string.Create(CultureInfo.InvariantCulture, $" - and {times - 1} more time(s) by a register that could not reach the other");
            return new OutboxItem(message, OutboxState.Sent,
                $"Sent {When(delivered.At)} by Register {delivered.Register}" + again);
        }

        // Not knowing is not failure, and is not sent again either: the person is told what is known
        // and decides. Checked before the failures.
        EmailAttempt? unknown = tries.FirstOrDefault(a => a.Outcome == EmailAttemptOutcome.Unknown);
        if (unknown is not null)
        {
            string why = EmailFailure.Words(unknown);
            return new OutboxItem(message, OutboxState.Unknown,
                $"May or may not have been sent ({why}) - not sent again by itself; check with {message.To}, and send it again if it did not arrive")
                { Why = why };
        }

        // Failed before "Sending..." is looked at: a refusal is known, so a claim still naming that
        // try says nothing more.
        EmailAttempt? refused = tries.FirstOrDefault(a => a.Outcome is EmailAttemptOutcome.NotSent
            or EmailAttemptOutcome.SignInRefused or EmailAttemptOutcome.PasswordUnreadable);
        if (refused is not null)
        {
            string why = EmailFailure.Words(refused);
            return new OutboxItem(message, OutboxState.Failed,
                "Not sent: " + why + Remedy(refused)) { Why = why };
        }

        // Only the highest claimed try counts; with no claims DefaultIfEmpty yields 0, which never
        // exceeds lastTried, so an unclaimed message falls through to the limit and waiting
        // checks. A claim for try 3 after tries 1 and 2 were recorded means try 3 is under way.
        int inProgress = claimed.Keys.DefaultIfEmpty(0).Max();
        int lastTried = tries.Count == 0 ? 0 : tries.Max(a => a.Attempt);
        if (inProgress > lastTried)
        {
            // The claim for inProgress is bound to exist here, since inProgress came from the keys
            // and is above zero. Exactly SendingTooLong old still counts as Sending.
            if (now - claimed[inProgress] <= SendingTooLong)
                return new OutboxItem(message, OutboxState.Sending, "Sending...");

            // A stale claim is reported but does not start another try, since the claimed try may
            // have gone out with its answer lost.
            return new OutboxItem(message, OutboxState.Unknown,
                $"May or may not have been sent (try {inProgress} never said how it went) - not sent again by itself; check with {message.To}");
        }

        // The count of tries belongs to the message, not to a register: whichever register made the
        // last try, the limit is reached at the same number.
        if (lastTried >= MaxTries)
        {
            // Only tries that were neither sent, unknown nor refused reach here, so the last one's
            // words say why the limit was hit.
            string last = EmailFailure.Words(tries[^1]);
            return new OutboxItem(message, OutboxState.Failed,
                string.Create(CultureInfo.InvariantCulture, $"Not sent after {MaxTries} tries: {last}")) { Why = last };
        }

        // The next try is due RetryAfter after the last try's time: a try at 9:00 makes the next
        // due at 9:10. With no tries there is neither a time nor a reason.
        DateTimeOffset? after = lastTried == 0 ? null : tries[^1].At + RetryAfter;
        string? due = lastTried == 0 ? null : EmailFailure.Words(tries[^1]);
        return new OutboxItem(message, OutboxState.Waiting,
            lastTried == 0 ? "Waiting to be sent by the main register"
                : "Not sent yet: " + due + "; tried again " + (after! <= now ? "shortly" : "at " + RegisterRole.Time(after.Value)) + " (try " + (lastTried + 1) + " of " + MaxTries + ")",
            lastTried + 1, after)
        { Why = due };
    }

    /// <summary>
    /// A short hash of the sealed password, recorded with each try so that a refusal can be tied to
    /// the password it was made with.
    /// </summary>
    public static string? SealOf(string? sealedPassword)
    {
        if (sealedPassword is null)
            return null;
        // The first 16 hex characters, 64 bits of the digest, are enough to tell passwords apart
        // in the records. The same sealed text always gives the same seal, so a refusal can be
        // matched to a password.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sealedPassword)))[..16];
    }

    /// <summary>
    /// The newest attempt on this account's messages that was refused for the password now on file:
    /// a refused sign-in, or a password that could not be opened - the latter only when
    /// <paramref name="opensHere"/> says it cannot be opened on this register either, since otherwise
    /// typing the password again would change nothing.
    /// </summary>
    public static EmailAttempt? SignInProblem(MailAccount account, IEnumerable<OutgoingEmail> messages,
        IEnumerable<EmailAttempt> attempts, bool opensHere)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(messages);
        ArgumentNullException.ThrowIfNull(attempts);
        // A null password gives a null seal, which matches only attempts recorded with no password
        // on file.
        string? seal = SealOf(account.SealedPassword);
        // A HashSet keeps the membership test per attempt cheap when the history is long.
        HashSet<Guid> mine = messages.Where(m => m.AccountId == account.Id).Select(m => m.Id).ToHashSet();
        // Only attempts under the password now on file count, so a refusal recorded under an older
        // password stops showing once a new one is typed.
        return attempts.Where(a => mine.Contains(a.MessageId) && a.PasswordSeal == seal
                && (a.Outcome == EmailAttemptOutcome.SignInRefused
                    || (a.Outcome == EmailAttemptOutcome.PasswordUnreadable && !opensHere)))
            .OrderByDescending(a => a.At).FirstOrDefault();
    }

    /// <summary>What, if anything, the user can do about a message (the rest of the sentence is said by the failure words).</summary>
    private static string Remedy(EmailAttempt attempt) => attempt.Outcome switch
    {
        EmailAttemptOutcome.SignInRefused => " (type the password again in Settings > Email, then send it again: Alt+A)",
        EmailAttemptOutcome.PasswordUnreadable => " (type it again in Settings > Email, then send it again: Alt+A)",
        _ => string.Empty,
    };

    /// <summary>When on this PC - the same words the sync screen uses (<see cref="RegisterRole.Time"/>), so the two agree.</summary>
    private static string When(DateTimeOffset at) => at.ToString("d MMM", CultureInfo.InvariantCulture) + ", " + RegisterRole.Time(at);
}
